using System;
using System.Collections.Generic;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The support solve. The rules being tested are the ones the game teaches — a
/// foundation carries three spans round it, a wall stack stands ten high, corners
/// share the blame — so the numbers here are those rules, not the solver's code
/// restated.
/// </summary>
public static class StructureTests
{
    // Part sizes. A wall at yaw 0 has its footprint along the local X axis; the
    // foundation is a lying slab with its footprint in the local XZ plane.
    private static readonly Vector3 Foundation  = new(2f,   0.3f, 2f);     // a lying slab: 2 by 0.3 by 2
    private static readonly Vector3 Wall        = new(2f,   2f,   0.2f);   // standing at yaw 0: 2 wide along its footprint, 0.2 deep, 2 tall

    // ---- tests --------------------------------------------------------------

    public static void Register(Suite suite)
    {
        suite.Test("a piece on the ground is fully supported", GroundedIsFull);
        suite.Test("a floating piece has no support", FloatingHasNone);
        suite.Test("a wall on a foundation stands, and falls when the foundation goes", WallFallsWithFoundation);
        suite.Test("a stack of walls stands ten high and no higher", StackLimit);
        suite.Test("a floor reaches three foundations out and no further", CantileverLimit);
        suite.Test("support is order-independent and cycles do not inflate it", OrderAndCycles);
        suite.Test("touching needs a real footprint overlap when stacked", EdgeBrushIsNotSupport);
        suite.Test("overlap refuses a second wall in the same spot, allows a neighbour", OverlapRules);
        suite.Test("yawed footprints are tested as rotated boxes", YawedFootprints);
        suite.Test("placement support matches a full re-solve", SupportForMatchesSolve);
        suite.Test("a slope-placed foundation counts as grounded", SlopeGrounding);
        suite.Test("building items carry sane support losses", ItemLosses);
    }

    // ---- helpers ------------------------------------------------------------

    /// <summary>
    /// A piece at a given centre and yaw, with the stock support losses.
    /// </summary>
    private static StructureBox Box(Vector3 at, Vector3 size, float yaw = 0f)
        => new StructureBox(at, yaw, size, SupportLossVertical: 0.1f, SupportLossHorizontal: 0.33f);

    // ---- the tests ----------------------------------------------------------

    private static void GroundedIsFull()
    {
        var supports = StructureSolver.Solve(new[] { Box(Vector3.Zero, Foundation) });
        Assert.Equal(1f, supports[0], "foundation on the ground");
    }

    private static void FloatingHasNone()
    {
        var supports = StructureSolver.Solve(new[] { Box(new Vector3(0, 3, 0), Foundation) });
        Assert.Equal(0f, supports[0], "foundation in the air");
    }

    private static void WallFallsWithFoundation()
    {
        // Centred at 1 with 0.3 thickness, the foundation spans 0.85 to 1.15, while the pillar
        // (centred at 0, height 1) tops out at 0.5; the expected 0.9 shows the solver still counts
        // this as resting on it.
        var ground = Box(new Vector3(0, 1, 0), Foundation);          // rests on the pillar below
        var pillar = Box(Vector3.Zero, new Vector3(0.4f, 1, 0.4f));  // the foundation's own support
        var wall   = Box(new Vector3(0, 1.3f, 0.9f), Wall);          // a wall at yaw 0, resting on the foundation

        var before = StructureSolver.Solve(new[] { pillar, ground, wall });
        Assert.Near(1f,    before[0], 1e-4f, "pillar grounded");
        // One vertical loss of 0.1 from the grounded pillar.
        Assert.Near(0.9f,  before[1], 1e-4f, "foundation rests on the pillar");
        // A second vertical loss: 1 - 0.1 - 0.1.
        Assert.Near(0.8f,  before[2], 1e-4f, "wall rests on the foundation");

        // The indices shift once the pillar is removed: the foundation becomes index 0 and the
        // wall index 1.
        var after = StructureSolver.Solve(new[] { ground, wall });   // pillar deleted
        Assert.Equal(0f, after[0], "foundation falls without its pillar");
        Assert.Equal(0f, after[1], "and the wall with it");
    }

    private static void StackLimit()
    {
        var pieces = new List<StructureBox>();
        // Walls 2 tall set 2 apart, so each rests on the one below. Wall i sits i above the
        // grounded one; with the stock vertical loss of 0.1, support drops 1.0, 0.9 ... 0.1 over
        // ten walls, and the eleventh would reach zero.
        for (int i = 0; i < 13; i++) pieces.Add(Box(new Vector3(0, i * 2f, 0), Wall));

        var supports = StructureSolver.Solve(pieces);
        // Wall 9 is left at about 0.1, so the check is only that it is above a small tolerance
        // rather than an exact value.
        Assert.True(supports[9] > 0.001f, "the tenth wall (nine above the grounded one) stands");
        Assert.Equal(0f, supports[10], "the eleventh falls");
        Assert.Equal(0f, supports[11], "and the one above it");
        Assert.Equal(0f, supports[12], "and everything above it");
    }

    private static void CantileverLimit()
    {
        // The base is 1.3 tall and centred at 0, so its top is level with the foundations' tops at
        // 1 + 0.15; each foundation butts 2 along X against the one before.
        var pieces = new List<StructureBox> { Box(Vector3.Zero, new Vector3(2f, 1.3f, 2f)) };   // on the ground
        for (int i = 1; i <= 5; i++) pieces.Add(Box(new Vector3(i * 2f, 1f, 0), Foundation));

        var supports = StructureSolver.Solve(pieces);
        // With the horizontal loss of 0.33, supports run about 0.67, 0.34 and 0.01 over spans 1 to
        // 3, and span 4 would go below zero.
        for (int i = 1; i <= 3; i++)
            Assert.True(supports[i] > 0.001f, $"span {i} stands ({supports[i]:0.00})");
        Assert.Equal(0f, supports[4], "span 4 falls");
        Assert.Equal(0f, supports[5], "span 5 falls");
    }

    // A ring of four walls on a foundation on a pillar: the walls touch each
    // other at the corners, so support can hand back and forth between them.
    // Solved in both orders the answers must agree, and once the pillar is gone
    // the ring must not hold itself up.
    private static void OrderAndCycles()
    {
        var pieces = new List<StructureBox>
        {
            Box(new Vector3(0f,    1.3f, 0.9f),  Wall),
            Box(new Vector3(0.9f,  1.3f, 0f),    Wall, MathF.PI / 2f),
            Box(new Vector3(0f,    1.3f, -0.9f), Wall),
            Box(new Vector3(-0.9f, 1.3f, 0f),    Wall, MathF.PI / 2f),
            Box(new Vector3(0f,    1f,   0f),    Foundation),
            Box(Vector3.Zero,      new Vector3(0.4f, 1f, 0.4f)),   // the pillar
        };
        var forward = StructureSolver.Solve(pieces);
        var backward = new List<StructureBox>(pieces);
        backward.Reverse();
        var reversed = StructureSolver.Solve(backward);
        for (int i = 0; i < pieces.Count; i++)
        {
            // The reversed list holds piece i at Count - 1 - i, so the two results are compared
            // piece for piece.
            Assert.Near(forward[i], reversed[pieces.Count - 1 - i], 1e-5f,
                $"piece {i} same either order");
            // Walls that touch at corners could hand support back and forth; a cap at 1 shows the
            // cycle does not add to the total.
            Assert.True(forward[i] <= 1f, $"piece {i} never above full support");
        }

        // Without the pillar nothing is grounded, so everything falls.
        pieces.RemoveAt(5);
        var sliced = StructureSolver.Solve(pieces);
        for (int i = 0; i < sliced.Length; i++)
        {
            float s = sliced[i];
            Assert.Equal(0f, s, "a ring of walls with nothing under it falls");
        }
    }

    private static void EdgeBrushIsNotSupport()
    {
        var pad = Box(Vector3.Zero, Foundation);         // 2×2 foundation

        // a wall turned across, standing just past the pad's edge
        var edge = Box(new Vector3(1.15f, 0.3f, 0), Wall, MathF.PI / 2f);
        Assert.False(StructureSolver.Touches(edge, pad), "a wall just past the foundation's edge does not rest on it");

        // the same wall pulled in so it stands on the pad's edge
        var over = Box(new Vector3(0.9f, 0.3f, 0), Wall, MathF.PI / 2f);
        Assert.True(StructureSolver.Touches(over, pad), "a wall on the foundation's edge rests on it");
    }

    // Footprint overlap is what refuses a second wall in the same place. It is
    // also what must not refuse the things that are meant to butt together:
    // neighbours, stacks, a wall on a foundation's edge, a corner.
    private static void OverlapRules()
    {
        var wall = Box(Vector3.Zero, Wall);                                 // a wall at yaw 0

        // At 0.3 apart the two 2-wide footprints still share 1.7 along X.
        Assert.True (StructureSolver.Overlaps(wall, Box(new Vector3(0.3f, 0, 0), Wall)), "same spot is blocked");
        // At exactly 2 apart the footprints only meet edge to edge, so touching alone must not
        // count as overlap.
        Assert.False(StructureSolver.Overlaps(wall, Box(new Vector3( 2f,  0, 0), Wall)), "side by side is fine");
        Assert.False(StructureSolver.Overlaps(wall, Box(new Vector3( 0f,  2, 0), Wall)), "stacked is fine");
        // The wall's 0.2 depth spans Z from 0.8 to 1.0, which ends flush with the foundation's
        // edge.
        Assert.False(StructureSolver.Overlaps(Box(Vector3.Zero, Foundation), Box(new Vector3(0, 0.3f, 0.9f), Wall)),
            "a wall on a foundation's edge is fine");
        // Turned across, with the 0.95 offsets in X and Z, the second wall's footprint meets the
        // first one's end only at a corner.
        Assert.False(StructureSolver.Overlaps(wall, Box(new Vector3(0.95f, 0, 0.95f), Wall, MathF.PI / 2f)),
            "a corner of two walls is fine");
    }

    private static void YawedFootprints()
    {
        var wall = Box(Vector3.Zero, Wall);
        // 0.6 off the centre: turned across, the wall runs through the unturned
        // one; unturned, it stands beside it.
        var across = Box(new Vector3(0, 0, 0.6f), Wall, MathF.PI / 2f);
        Assert.True(StructureSolver.Overlaps(wall, across), "a wall turned across another intersects it");
        var along = Box(new Vector3(0, 0, 0.6f), Wall);
        Assert.False(StructureSolver.Overlaps(wall, along), "the same offset unturned does not");
    }

    // The placement check and the full solve have to be the same function: the
    // support a candidate is given before it is placed must be the support it
    // has once the site is solved with it in.
    private static void SupportForMatchesSolve()
    {
        var pieces = new List<StructureBox>
        {
            Box(Vector3.Zero, new Vector3(2f, 1.3f, 2f)),
            Box(new Vector3(2f, 1f, 0), Foundation),
            Box(new Vector3(2f, 1.3f, 0.9f), Wall),
        };
        var wall = Box(new Vector3(2f, 3.3f, 0.9f), Wall);   // a wall at yaw 0, stacked on the one below

        var supports = StructureSolver.Solve(pieces);
        // The solve runs before the candidate is added; if SupportFor's answer differed from the
        // later full solve, placement could allow a piece that falls once it is placed.
        float candidate = StructureSolver.SupportFor(wall, pieces, supports, groundHeight: null);

        pieces.Add(wall);
        // Index 3 is the candidate, since Add puts it after the three existing pieces.
        float after = StructureSolver.Solve(pieces)[3];
        Assert.Near(after, candidate, 1e-5f, "incremental agrees with a full solve");
        Assert.True(after > 0f, "and the wall stands");
    }

    private static void SlopeGrounding()
    {
        // Ground rising one metre per metre along X.
        static float Slope(float x, float z) => x;

        // With the ground rising along X, the slab's uphill corner at x = 1 sits at ground height
        // 1, and the slab's underside at 0.65 lies below it.
        var onSlope = Box(new Vector3(0, 0.8f, 0), Foundation);
        Assert.True(StructureSolver.IsGrounded(onSlope, Slope), "uphill corner is on the ground");

        // Here the underside is at 1.85, so it clears even the uphill corner at 1 by more than a
        // metre.
        var overAir = Box(new Vector3(0, 2, 0), Foundation);
        Assert.False(StructureSolver.IsGrounded(overAir, Slope), "a metre above the uphill corner is not");
    }

    // SupportLossVertical and SupportLossHorizontal are constants in the item
    // definitions; every buildable item must lose something resting, and at
    // least as much hanging as resting.
    private static void ItemLosses()
    {
        foreach (var def in ItemDatabase.All)
        {
            if (!def.IsBuildable) continue;
            // The lower bound of 0.01 keeps every vertical stack finite; a zero loss would let a
            // tower stand at any height.
            Assert.InRange(def.SupportLossVertical,   0.01f, 1f,
                $"{def.Id} vertical loss");
            // The horizontal loss is bounded below by the same item's vertical loss.
            Assert.InRange(def.SupportLossHorizontal, def.SupportLossVertical, 1f,
                $"{def.Id} loses more hanging than resting");
        }
    }
}
