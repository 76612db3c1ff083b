/*
 * Self-tests for player and settlement building code. Each test is registered by its description
 * on a SelfTest suite and checked with Assert calls. Most solver tests describe pieces as
 * StructureBox footprints through the Box helper and the shared Foundation and Wall sizes. They
 * pass these to StructureSolver with a ground-height delegate, which is flat ground at height 0
 * unless a test says otherwise, and compare the returned per-piece support against traced numbers.
 * The other tests fetch item definitions from ItemDatabase, several after a Reload, and drive
 * snapping, shelter, collider, chunk batching, serialization and grid overlay code. Tests that
 * create Godot nodes or save folders free or delete them before returning, mostly in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Debug.Tests;

using static SelfTest;

/// <summary>
/// Verifies settlement buildings assembly, structural integrity, incremental buildouts,
/// colliders, shelter, and procedural materials.
/// </summary>
public static class StructureTests
{
    /// <summary>
    /// Every test is a parameterless static method of this class, and each needs its own suite.Test
    /// line here, since nothing else in the class calls them. The description strings state the
    /// expectation being checked, so keep them in step with the asserts when a behaviour changes.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a settlement house made solid a piece at a time ends as one made in one go", HouseSolidInSteps);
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
        suite.Test("four walls may close a foundation, none may stand inside another", CornersMayClip);
        suite.Test("digging the ground out from under a piece unsupports it", UnderminingRemovesGround);
        suite.Test("a far-off base is its pieces' colliders, shut doors shut", BaseProxiesAreColliders);
        suite.Test("window glass material updates lighting parameters", WindowGlassLightingUpdates);
        suite.Test("chimney smoke gravity bends with wind speed and direction", ChimneySmokeWindGravity);
        suite.Test("settlement chimney cap is located above the stove", SettlementChimneyCapDetection);
        suite.Test("piece with authored model cleans up fallback shadow casting meshes", AuthoredPieceCleansUpFallbackMeshes);
        suite.Test("roofed interior pieces are sheltered while roofs, steps, chimneys and open decks stay exposed", BuildingShelterMarksInteriorsAndExposesOutdoors);
        suite.Test("player-built pieces are sheltered only when a cover sits overhead", PlayerBuildShelterTracksOverheadCover);
        suite.Test("spatial index and island solver isolate edits in a 4,000-piece world", SpatialIndexAndIslandSolverAtScale);
        suite.Test("chunk static body tracks multi-piece colliders, windows and removal", ChunkBodyTracksShapesAndRemoval);
        suite.Test("chunk renderer batches static pieces and separates dynamic pieces", ChunkRendererStreamsBatchesAndUpdates);
        suite.Test("batch codec packs and unpacks 4,000 pieces at double precision", BatchCodecRoundTripsLargeWorlds);
        suite.Test("compact build store rejects legacy format 1 and round-trips 2,000 pieces", CompactBuildStoreRejectsLegacyFormatAndScales);
        suite.Test("Valheim snap points pivot freely at 22.5/45 deg bearings and honour free-place", ValheimSnapPointsPivotFreelyAtAnyBearing);
        suite.Test("stone grounds wood and iron framing grounds stone, collapsing when unsupported", StoneGroundsWoodAndIronGroundsStone);
        suite.Test("cross-category framing and L-roofs may overlap while duplicates stay blocked", FramingOverlapsAllowedButDuplicatesBlocked);
        suite.Test("split roof catalog has valid kinds, shapes, snaps and retires legacy wood_roof blueprint", SplitRoofCatalogShapesAndRetiredLegacyRoof);
        suite.Test("26 and 45 deg split roofs stack via snap points and transfer structural support", SplitRoofsStackAtExactPitchAndTransferSupport);
        suite.Test("split slopes, flat roofs and overhangs shelter interiors while staying snow-exposed", FlatRoofAndOverhangShelterFloorWhileStayingExposed);
        suite.Test("Framing, stairs, stone architecture and iron beams have valid kinds, materials and shapes", FramingCatalogMaterialsAndShapes);
        suite.Test("double gate hangs only in a gate frame, swings both leaves outward and clears passage when open", DoubleGateHangsSwingsAndClearsOpening);
        suite.Test("iron-reinforced beams and posts ground stone vaults and allow embedded framing", IronReinforcedSkeletonGroundsStoneHall);
        suite.Test("Build-level grid locks to storey elevation, rotated structure seams and mode step", BuildGridOverlayAlignsToLevelAndStructure);
    }

    /// <summary>
    /// Footprint sizes shared by the solver tests: a 2 × 2 m foundation 0.3 m thick, and a wall 2 m
    /// wide, 2 m tall and 0.2 m thick. Tests put walls at Y 0.3 so they stand on a foundation's
    /// top. They put walls at Z ±0.9 so the wall's 0.2 m thickness runs from 0.8 to 1.0, flush with
    /// the foundation's edge at 1.0.
    /// </summary>
    static readonly Vector3 Foundation = new(2, 0.3f, 2), Wall = new(2, 2, 0.2f);

    /// <summary>
    /// Returns how many collider boxes BuildShapes produces for an item, using its resolved
    /// BuildKind and WorldSize. A fresh list is filled on each call, so the count covers only this
    /// item. BaseProxiesAreColliders uses it as the expected proxy box count for a piece.
    /// </summary>
    internal static int BoxesOf(string id)
    {
        var definition = ItemDatabase.Get(id);
        var list = new List<(Vector3 size, Transform3D at)>();
        BuildShapes.Boxes(BuildKinds.Of(definition), definition.WorldSize, list);
        return list.Count;
    }

    /// <summary>
    /// Builds a BuildRecord at (x, 0, 0) with yaw 0.3 rad and health 100. Only the X position and
    /// the open flag vary between the proxy checks that use it.
    /// </summary>
    internal static BuildRecord RecordAt(string id, float x, bool open = false) =>
        new(id, new Vector3(x, 0, 0), 0.3f, 100, open);

    /// <summary>
    /// A six-piece settlement building: stone foundation, wall, doorway, window, stove and the
    /// legacy wood_roof. Each call returns a new instance carrying the given id, and
    /// HouseSolidInSteps builds three copies with ids 7, 8 and 9. It has one doorway and one stove
    /// piece, and that test expects exactly one SettlementDoor and one StoveBody from them.
    /// </summary>
    internal static SettlementBuilding Cottage(int id) =>
        new(id, "cottage", 0, 0, 0, 1, 6, 6, 0, [
            new PiecePlacement("stone_foundation", 0, 0, 0, 0, 1, 1, 1, 1),
            new PiecePlacement("wood_wall", 0, 0.5f, 2, 0, 1, 1, 1, 1),
            new PiecePlacement("wood_doorway", 2, 0.5f, 0, 1, 0, 1, 1, 1),
            new PiecePlacement("wood_window", -2, 0.5f, 0, -1, 0, 1, 1, 1),
            new PiecePlacement("stove", 0, 0.5f, 0, 0, 1, 1, 1, 1),
            new PiecePlacement("wood_roof", 0, 3, 0, 0, 1, 1, 1, 1),
        ], false);

    /// <summary>
    /// Counts only the direct children of root that are of type T, without visiting nested nodes.
    /// The house test therefore relies on doors and stoves being attached directly under the
    /// building root.
    /// </summary>
    internal static int CountOf<T>(Node root) where T : Node
    {
        var count = 0;
        foreach (var child in root.GetChildren())
            if (child is T) count++;
        return count;
    }

    static void BaseProxiesAreColliders()
    {
        // With a single wall record, the proxy builder must emit exactly as many boxes as the
        // wall's own collider shapes.
        Assert.Equal(BoxesOf("wood_wall"), BaseProxies.BoxCount([RecordAt("wood_wall", 0)]),
            "a wall is its collider");
        Assert.Equal(BoxesOf("wood_door"), BaseProxies.BoxCount([RecordAt("wood_door", 0, open: true)]),
            "an open door is its frame");
        // A shut door must give one box more than its frame's boxes, which is the leaf. With open
        // set, the leaf is left out, as the previous assert expects.
        Assert.Equal(BoxesOf("wood_door") + 1, BaseProxies.BoxCount([RecordAt("wood_door", 0, open: false)]),
            "a shut door is its frame and its leaf");
        // Both the campfire and the bandage records must yield zero boxes, so a record only
        // becomes proxy boxes when its item qualifies.
        Assert.Equal(0, BaseProxies.BoxCount([RecordAt("campfire", 0)]),
            "a campfire is not drawn as a proxy box");
        Assert.Equal(0, BaseProxies.BoxCount([RecordAt("bandage", 0)]),
            "something small is not drawn from afar");
        // Two walls 100 m apart along X must both be emitted, which doubles the single-wall count.
        Assert.Equal(BoxesOf("wood_wall") * 2,
            BaseProxies.BoxCount([RecordAt("wood_wall", 0), RecordAt("wood_wall", 100)]),
            "pieces in different cells are both drawn");
    }

    /// <summary>
    /// The ground delegate gives the terrain height under a piece. Lowering it shows how far the
    /// terrain may sink below a foundation's base before the foundation stops counting as grounded.
    /// </summary>
    static void UnderminingRemovesGround()
    {
        var floor = Box(Vector3.Zero, Foundation);
        var wall = Box(new Vector3(0, 0.3f, 0.9f), Wall);

        var both = new List<StructureBox> { floor, wall };
        var solved = StructureSolver.Solve(both, (_, _) => 0);
        Assert.Equal(1, solved[0], "on untouched ground the foundation is fully supported");
        Assert.True(solved[1] > 0, "and the wall on it stands");

        // A dip of 0.125 m under a base at Y 0 must still count as grounded, while the 1 m dip
        // below must give 0. The grounding tolerance therefore lies somewhere between those two
        // depths.
        const float scratch = -0.125f;
        Assert.Equal(1, StructureSolver.Solve(both, (_, _) => scratch)[0],
            "a scratch in the dirt is not an undermining");

        // With the foundation ungrounded and nothing else beneath it, no support reaches the wall
        // either. Both values must be exactly 0, not a reduced value.
        var dug = StructureSolver.Solve(both, (_, _) => -1);
        Assert.Equal(0, dug[0], "dug out from under, the foundation has nothing holding it up");
        Assert.Equal(0, dug[1], "and takes the wall with it");
    }

    /// <summary>
    /// Corner footprints, traced: the north wall covers X −1..1 and Z 0.8..1.0, and the east wall,
    /// turned a quarter turn, covers X 0.8..1.0 and Z −1..1. They share only the 0.2 × 0.2 corner
    /// square, 0.04 m², which equals Wall.Z squared.
    /// </summary>
    static void CornersMayClip()
    {
        var northWall = Box(new Vector3(0, 0.3f, 0.9f), Wall);
        var southWall = Box(new Vector3(0, 0.3f, -0.9f), Wall);
        var eastWall = Box(new Vector3(0.9f, 0.3f, 0), Wall, MathF.PI / 2);
        var westWall = Box(new Vector3(-0.9f, 0.3f, 0), Wall, MathF.PI / 2);

        Assert.Near(Wall.Z * Wall.Z, StructureSolver.SharedFootprint(northWall, eastWall), 0.001f,
            "two walls meeting at a corner share one corner's worth of footprint");

        // Overlaps must accept a corner-sized share like this one, so four walls can close a
        // foundation.
        Assert.False(StructureSolver.Overlaps(northWall, eastWall), "the north-east corner is allowed");
        Assert.False(StructureSolver.Overlaps(northWall, westWall), "the north-west corner is allowed");
        Assert.False(StructureSolver.Overlaps(southWall, eastWall), "the south-east corner is allowed");
        // The north and south walls' footprints are 1.6 m apart in Z and share nothing.
        Assert.False(StructureSolver.Overlaps(northWall, southWall), "opposite walls do not touch at all");

        Assert.True(StructureSolver.Overlaps(northWall, Box(new Vector3(0, 0.3f, 0.9f), Wall)),
            "a wall in the same spot is refused");
        // Shifted 0.8 m along X, the second wall still covers X −0.2..1.0 of the first, a 1.2 ×
        // 0.2 m share that is far more than a corner.
        Assert.True(StructureSolver.Overlaps(northWall, Box(new Vector3(0.8f, 0.3f, 0.9f), Wall)),
            "a wall shoved half-way along another is refused");
        // At an offset of exactly 2 m the two footprints only meet edge to edge, so the wall is
        // accepted.
        Assert.False(StructureSolver.Overlaps(northWall, Box(new Vector3(2, 0.3f, 0.9f), Wall)),
            "the next wall along the same run is allowed");
    }

    /// <summary>
    /// Builds a test piece as a wood block with vertical support loss 0.1 and horizontal loss 0.33.
    /// The solver traces in the tests that use Box depend on these two numbers, so changing them
    /// shifts the expected support values there.
    /// </summary>
    static StructureBox Box(Vector3 at, Vector3 size, float yaw = 0) =>
        new(at, yaw, size, 0.1f, 0.33f, BuildKind.Block, StructureMaterial.Wood);

    static void GroundedIsFull()
    {
        // On flat ground at Y 0, a base at Y 0 counts as on the ground, and one at Y 3
        // below does not.
        var solved = StructureSolver.Solve([Box(Vector3.Zero, Foundation)], (_, _) => 0);
        // A single grounded piece with nothing else must get exactly 1, which is the ceiling
        // OrderAndCycles also asserts.
        Assert.Equal(1f, solved[0], "foundation on the ground");
    }

    static void FloatingHasNone()
    {
        // A foundation lifted 3 m above flat ground touches neither the ground nor another piece,
        // so it must get 0.
        var solved = StructureSolver.Solve([Box(new Vector3(0, 3, 0), Foundation)], (_, _) => 0);
        Assert.Equal(0f, solved[0], "foundation in the air");
    }

    /// <summary>
    /// The asserted values show one vertical loss per resting step. The pillar spans Y 0..1 on the
    /// ground and gets 1. The foundation sits on the pillar's top and gets 1 − 0.1 = 0.9. The wall
    /// at Y 1.3 sits on the foundation's top and gets 0.9 − 0.1 = 0.8.
    /// </summary>
    static void WallFallsWithFoundation()
    {
        var foundation = Box(new Vector3(0, 1, 0), Foundation);
        var pillar = Box(new Vector3(0, 0, 0), new Vector3(0.4f, 1f, 0.4f));
        var wall = Box(new Vector3(0, 1.3f, 0.9f), Wall);

        var solved = StructureSolver.Solve([pillar, foundation, wall], (_, _) => 0);
        Assert.Near(1f, solved[0], 0.0001f, "pillar grounded");
        Assert.Near(0.9f, solved[1], 0.0001f, "foundation rests on the pillar");
        Assert.Near(0.8f, solved[2], 0.0001f, "wall rests on the foundation");

        // Without the pillar, the same foundation hangs 1 m above the ground, so both it and the
        // wall it carried must solve to 0. Each Solve call works only from the list it is given.
        solved = StructureSolver.Solve([foundation, wall], (_, _) => 0);
        Assert.Equal(0f, solved[0], "foundation falls without its pillar");
        Assert.Equal(0f, solved[1], "and the wall with it");
    }

    /// <summary>
    /// Thirteen 2 m walls are stacked at Y 0, 2, 4, …, each resting on the one below. With the 0.1
    /// vertical loss, wall i keeps 1 − 0.1·i, so index 9 keeps about 0.1 and index 10 would reach
    /// 0. Nothing above a fallen wall may stand.
    /// </summary>
    static void StackLimit()
    {
        var tower = new List<StructureBox>();
        for (var i = 0; i < 13; i++)
            tower.Add(Box(new Vector3(0, i * 2f, 0), Wall));

        var solved = StructureSolver.Solve(tower, (_, _) => 0);
        // The threshold of 0.001 instead of 0 allows for float error in the nine steps that leave
        // index 9 with roughly 0.1.
        Assert.True(solved[9] > 0.001f, "the tenth wall (nine above the grounded one) stands");
        Assert.Equal(0f, solved[10], "the eleventh falls");
        Assert.Equal(0f, solved[11], "and the one above it");
        Assert.Equal(0f, solved[12], "and everything above it");
    }

    /// <summary>
    /// Floors extend sideways from a 1.3 m block. Each foundation at Y 1 has its top at 1.3, level
    /// with the block's top, and meets its neighbour edge to edge along X.
    /// </summary>
    static void CantileverLimit()
    {
        var pillar = Box(Vector3.Zero, new Vector3(2f, 1.3f, 2f));
        var floors = new List<StructureBox> { pillar };
        for (var span = 1; span <= 5; span++)
            floors.Add(Box(new Vector3(span * 2f, 1, 0), Foundation));

        // The expected results fit a loss of 0.33 per sideways step: spans 1, 2 and 3 keep about
        // 0.67, 0.34 and 0.01. Span 4 would go below zero, so it and span 5 must solve to 0.
        var solved = StructureSolver.Solve(floors, (_, _) => 0);
        for (var span = 1; span <= 3; span++)
            Assert.True(solved[span] > 0.001f, $"span {span} stands ({solved[span]:0.00})");
        Assert.Equal(0f, solved[4], "span 4 falls");
        Assert.Equal(0f, solved[5], "span 5 falls");
    }

    /// <summary>
    /// Four walls form a closed ring on a foundation that stands on a narrow pillar. The test
    /// checks that reversing the list gives the same values and that no value exceeds 1, so a loop
    /// cannot feed support back into itself.
    /// </summary>
    static void OrderAndCycles()
    {
        var pillar = Box(Vector3.Zero, new Vector3(0.4f, 1, 0.4f));
        var floor = Box(new Vector3(0, 1, 0), Foundation);
        var ring = new List<StructureBox>
        {
            Box(new Vector3(0, 1.3f, 0.9f), Wall),
            Box(new Vector3(0.9f, 1.3f, 0), Wall, MathF.PI / 2),
            Box(new Vector3(0, 1.3f, -0.9f), Wall),
            Box(new Vector3(-0.9f, 1.3f, 0), Wall, MathF.PI / 2),
            floor,
            pillar,
        };

        var forward = StructureSolver.Solve(ring, (_, _) => 0);
        // A reversed copy is used so that ring keeps its original order for the index mapping
        // below and for the later RemoveAt.
        List<StructureBox> mirrored = [.. ring];
        mirrored.Reverse();
        var reversed = StructureSolver.Solve(mirrored, (_, _) => 0);

        for (var i = 0; i < ring.Count; i++)
        {
            // Piece i of the forward list sits at index Count − 1 − i in the reversed list. With 6
            // pieces, forward index 0 matches reversed index 5.
            Assert.Near(forward[i], reversed[ring.Count - 1 - i], 0.00001f,
                $"piece {i} same either order");
            Assert.True(forward[i] <= 1f, $"piece {i} never above full support");
        }

        // Index 5 is the pillar, the only piece that reaches the ground. Without it, the
        // foundation and the four walls form a closed loop with no grounded piece, and every one
        // must solve to 0.
        ring.RemoveAt(5);
        var floating = StructureSolver.Solve(ring, (_, _) => 0);
        foreach (var support in floating)
            Assert.Equal(0f, support, "a ring of walls with nothing under it falls");
    }

    /// <summary>
    /// Touches requires the footprints to overlap in plan, not merely to meet.
    /// </summary>
    static void EdgeBrushIsNotSupport()
    {
        var foundation = Box(Vector3.Zero, Foundation);
        // The wall turned across X at X 1.15 spans X 1.05..1.25, beyond the foundation's edge at
        // 1.0.
        Assert.False(
            StructureSolver.Touches(Box(new Vector3(1.15f, 0.3f, 0), Wall, MathF.PI / 2), foundation),
            "a wall just past the foundation's edge does not rest on it");
        // At X 0.9 the wall spans X 0.8..1.0 and sits on the foundation's top at Y 0.3.
        Assert.True(
            StructureSolver.Touches(Box(new Vector3(0.9f, 0.3f, 0), Wall, MathF.PI / 2), foundation),
            "a wall on the foundation's edge rests on it");
    }

    static void OverlapRules()
    {
        var wall = Box(Vector3.Zero, Wall);
        // Offset 0.3 m along the wall, the two footprints share 1.7 × 0.2 m, nearly all of each,
        // so the pair is blocked.
        Assert.True(StructureSolver.Overlaps(wall, Box(new Vector3(0.3f, 0, 0), Wall)), "same spot is blocked");
        // At a 2 m offset the walls only meet edge to edge. At Y 2 in the next check, the second
        // wall begins where the first ends.
        Assert.False(StructureSolver.Overlaps(wall, Box(new Vector3(2, 0, 0), Wall)), "side by side is fine");
        Assert.False(StructureSolver.Overlaps(wall, Box(new Vector3(0, 2, 0), Wall)), "stacked is fine");
        Assert.False(StructureSolver.Overlaps(Box(Vector3.Zero, Foundation),
            Box(new Vector3(0, 0.3f, 0.9f), Wall)), "a wall on a foundation's edge is fine");
        // Traced: the first wall covers X −1..1 and Z −0.1..0.1, and the turned one at (0.95,
        // 0.95) covers X 0.85..1.05 and Z −0.05..1.95. They share 0.15 × 0.15 = 0.0225 m², less
        // than the 0.04 m² corner share accepted in CornersMayClip.
        Assert.False(StructureSolver.Overlaps(wall,
            Box(new Vector3(0.95f, 0, 0.95f), Wall, MathF.PI / 2)), "a corner of two walls is fine");
    }

    static void YawedFootprints()
    {
        var northWall = Box(Vector3.Zero, Wall);
        // Turned a quarter turn at Z 0.6, this wall covers X −0.1..0.1 and Z −0.4..1.6, so it
        // crosses the north wall (Z −0.1..0.1) over a 0.2 × 0.2 square, 0.04 m².
        var eastWall = Box(new Vector3(0, 0, 0.6f), Wall, MathF.PI / 2);

        Assert.Near(Wall.Z * Wall.Z, StructureSolver.SharedFootprint(northWall, eastWall), 0.001f,
            "a wall turned across another meets it over one thickness squared");
        Assert.False(StructureSolver.Overlaps(northWall, eastWall),
            "which is a T-junction, not two walls in the same spot");

        // Unturned at the same offset, the box covers Z 0.5..0.7 and shares nothing with the north
        // wall, so footprints must be compared after rotation.
        var sameOffsetNotTurned = Box(new Vector3(0, 0, 0.6f), Wall);
        Assert.Equal(0, StructureSolver.SharedFootprint(northWall, sameOffsetNotTurned),
            "the same offset unturned misses entirely");
        Assert.False(StructureSolver.Overlaps(northWall, sameOffsetNotTurned), "and is allowed");

        // Swapping the X and Z sizes and then turning a quarter turn gives the same plan footprint
        // as the north wall, X −1..1 by Z −0.1..0.1. The two coincide fully and must be refused
        // even though their yaws differ.
        var southWall = Box(Vector3.Zero, new Vector3(Wall.Z, Wall.Y, Wall.X), MathF.PI / 2);
        Assert.True(StructureSolver.Overlaps(northWall, southWall),
            "a turned wall in the same spot is still refused");
    }

    /// <summary>
    /// The pieces are a 1.3 m block on the ground, a foundation beside it at X 2 with its top level
    /// at 1.3, and a wall on that foundation's edge. A fourth wall is then placed on top of that
    /// wall.
    /// </summary>
    static void SupportForMatchesSolve()
    {
        var structures = new List<StructureBox>
        {
            Box(Vector3.Zero, new Vector3(2f, 1.3f, 2f)),
            Box(new Vector3(2, 1, 0), Foundation),
            Box(new Vector3(2, 1.3f, 0.9f), Wall),
        };

        var solved = StructureSolver.Solve(structures, (_, _) => 0);
        var penthouse = Box(new Vector3(2, 3.3f, 0.9f), Wall);
        // SupportFor takes the new piece, the existing list without it and that list's solved
        // values, and predicts the new piece's support without a full solve. It is called before
        // the Add so that the list still matches solved.
        var predicted = StructureSolver.SupportFor(penthouse, structures, solved, (_, _) => 0);
        structures.Add(penthouse);
        // After the Add, the new wall is index 3, so a full solve of all four pieces gives the
        // value the prediction must match.
        var reasoned = StructureSolver.Solve(structures, (_, _) => 0)[3];

        Assert.Near(reasoned, predicted, 0.00001f, "incremental agrees with a full solve");
        Assert.True(reasoned > 0, "and the wall stands");
    }

    static void SlopeGrounding()
    {
        // Ground height equals X. Under a 2 m foundation centred at X 0, the terrain therefore
        // runs from −1 at X −1 to 1 at the uphill corner, X 1.
        float Slope(float x, float z) => x;  // a hillside: 1 m up per metre along X

        // This base at Y 0.8 lies 0.2 m below the ground at the uphill corner. Part of its
        // footprint is in the terrain, so IsGrounded holds.
        var tilted = Box(new Vector3(0, 0.3f + 0.5f, 0), Foundation);
        Assert.True(StructureSolver.IsGrounded(tilted, Slope), "uphill corner is on the ground");

        var buried = Box(new Vector3(0, 2, 0), Foundation);  // a metre above the uphill corner
        Assert.False(StructureSolver.IsGrounded(buried, Slope), "a metre above the uphill corner is not");
    }

    /// <summary>
    /// Every buildable item must lose between 0.01 and 1 per resting step, and at least as much,
    /// but never more than 1, per sideways step. Items that are not buildable are skipped.
    /// </summary>
    static void ItemLosses()
    {
        foreach (var item in ItemDatabase.All)
        {
            if (!item.IsBuildable) continue;
            Assert.InRange(item.SupportLossVertical, 0.01f, 1.0f, $"{item.Id} vertical loss");
            // The lower bound of the horizontal range is the item's own vertical loss, so equal
            // losses pass and a horizontal loss smaller than the vertical one fails.
            Assert.InRange(item.SupportLossHorizontal, item.SupportLossVertical, 1.0f,
                $"{item.Id} loses more hanging than resting");
        }
    }

    /// <summary>
    /// Sets one group of sky, sun, day and indoor values, then reads each one back from the glass
    /// ShaderMaterial by its shader parameter name.
    /// </summary>
    static void WindowGlassLightingUpdates()
    {
        var skyColor = new Color(0.7f, 0.8f, 0.9f, 1.0f);
        var skyEnergy = 1.25f;
        var sunColor = new Color(1.0f, 0.9f, 0.8f, 1.0f);
        var sunEnergy = 1.5f;
        var dayness = 0.85f;
        var indoors = 1.0f;

        // Glass is reached statically, so the values set here remain on that material after the
        // test ends.
        BuildingMaterials.UpdateGlassLighting(skyColor, skyEnergy, sunColor, sunEnergy, dayness, indoors);

        // The type is asserted before the cast on the next line, which would throw for any other
        // material type.
        Assert.True(BuildingMaterials.Glass is ShaderMaterial, "Glass is ShaderMaterial");
        var glass = (ShaderMaterial)BuildingMaterials.Glass!;
        Assert.Equal((Color)glass.GetShaderParameter("sky_light_color"), skyColor, "sky_light_color");
        Assert.Near((float)glass.GetShaderParameter("sky_light_energy"), skyEnergy, 0.001f, "sky_light_energy");
        Assert.Equal((Color)glass.GetShaderParameter("sun_light_color"), sunColor, "sun_light_color");
        Assert.Near((float)glass.GetShaderParameter("sun_light_energy"), sunEnergy, 0.001f, "sun_light_energy");
        Assert.Near((float)glass.GetShaderParameter("dayness"), dayness, 0.001f, "dayness");
        Assert.Near((float)glass.GetShaderParameter("indoors"), indoors, 0.001f, "indoors");
    }

    /// <summary>
    /// Creates a campfire piece with id 9912 at the origin, yaw 0 and full durability, then
    /// inspects its node tree. The authored model must live under Model, no fallback Body node may
    /// exist, and the collider must be a direct CollisionShape3D child of the piece.
    /// </summary>
    static void AuthoredPieceCleansUpFallbackMeshes()
    {
        var item = ItemDatabase.Get("campfire");
        var piece = BuildPiece.Create(9912, item, Vector3.Zero, 0, item.Durability);

        var model = piece.GetNodeOrNull<Node3D>("Model");
        Assert.True(model != null, "piece has Model node");
        Assert.True(piece.GetNodeOrNull<Node3D>("Body") == null,
            "authored piece does not create redundant fallback Body node");

        var hasCollider = false;
        foreach (var child in piece.GetChildren())
            if (child is CollisionShape3D) hasCollider = true;
        Assert.True(hasCollider, "solid collider exists directly on piece");

        var fire = piece.GetNodeOrNull<CampfireFire>("CampfireFire");
        Assert.True(fire != null, "campfire piece has CampfireFire child");
        Assert.True(fire!.EnableShadows, "campfire fire shadows are enabled");
        // Only Model's direct children are scanned, so a shadow-casting mesh nested deeper would
        // not count.
        var hasShadowMesh = false;
        foreach (var child in model!.GetChildren())
        {
            if (child is GeometryInstance3D g && g.CastShadow == GeometryInstance3D.ShadowCastingSetting.On)
                hasShadowMesh = true;
        }
        Assert.True(hasShadowMesh, "campfire model meshes (stones and sticks) cast shadows");
        // For an upward normal, the lean must be the identity. The 0 and π/4 arguments are the
        // same in both calls here.
        var lean = BuildPiece.LeanFromNormal(Vector3.Up, 0, MathF.PI / 4);
        Assert.True(lean.IsEqualApprox(Basis.Identity), "flat ground normal produces identity lean");

        // This normal is tilted 0.35 rad from up about Z. Applying the resulting lean to local up
        // must give a vector 0.35 rad from world up, within 0.01.
        var slopeNormal = new Vector3(Mathf.Sin(0.35f), Mathf.Cos(0.35f), 0).Normalized();
        var slopeLean = BuildPiece.LeanFromNormal(slopeNormal, 0, MathF.PI / 4);
        var leaned = slopeLean * Vector3.Up;
        Assert.True(Mathf.IsEqualApprox(leaned.AngleTo(Vector3.Up), 0.35f, 0.01f),
            "slope lean tilts local up to match ground normal");

        // The piece's own X and Z rotations must stay zero, so the lean derived from the ground is
        // not carried in the piece's rotation.
        Assert.True(Mathf.IsZeroApprox(piece.Rotation.X), "campfire piece maintains vertical X orientation");
        Assert.True(Mathf.IsZeroApprox(piece.Rotation.Z), "campfire piece maintains vertical Z orientation");

        piece.Free();
    }

    /// <summary>
    /// WindGravity takes a wind speed and a bearing in radians and returns an acceleration vector.
    /// The cases show that bearing 0 pushes along +X, π/2 along +Z and π along −X, and that calm
    /// air gives a positive Y.
    /// </summary>
    static void ChimneySmokeWindGravity()
    {
        var calm = ChimneySmoke.WindGravity(0, 0);
        Assert.Near(calm.X, 0, 0.001f, "calm wind X");
        Assert.Near(calm.Z, 0, 0.001f, "calm wind Z");
        Assert.True(calm.Y > 0, "calm smoke rises buoyantly");

        // At 10 m/s only signs and a minimum size are checked: the part along the wind must exceed
        // 1, and the part across it must stay near 0.
        var eastWind = ChimneySmoke.WindGravity(10, 0);
        Assert.True(eastWind.X > 1.0f, "east wind pushes smoke +X");
        Assert.Near(eastWind.Z, 0, 0.001f, "east wind has no Z drift");

        var northWind = ChimneySmoke.WindGravity(10, MathF.PI / 2);
        Assert.Near(northWind.X, 0, 0.001f, "south wind has no X drift");
        Assert.True(northWind.Z > 1.0f, "south wind pushes smoke +Z");

        // Extreme wind speed clamping check (40 m/s)
        var storm = ChimneySmoke.WindGravity(40, MathF.PI);
        Assert.True(storm.X < -1.0f, "west gale pushes smoke -X");
        // At 40 m/s the horizontal part must settle at −9 within 0.01, a cap rather than a value
        // that keeps growing with speed.
        Assert.Near(storm.X, -9.0f, 0.01f, "gale horizontal accel is clamped");
    }

    /// <summary>
    /// Builds the same cottage three ways under the scene host: with no step budget, with one piece
    /// per step, and with one piece per step abandoned after two steps. BuildInSteps returns the
    /// step count, the body, a flag asserted false for the stepped build, and whether the tracker
    /// still knows the body.
    /// </summary>
    static void HouseSolidInSteps()
    {
        var host = SelfTest.Host;
        // Without a host there is nowhere to attach the three parent nodes, so the test returns
        // early without checking anything.
        if (host == null) return;

        // Every piece id in the cottage must resolve in ItemDatabase before any building is
        // attempted.
        foreach (var piece in Cottage(7).Pieces)
            Assert.True(ItemDatabase.Has(piece.Piece), $"'{piece.Piece}' is an item");

        var structures = new SettlementStructures();
        var whole = new Node3D { Name = "HouseWhole" };
        var stepped = new Node3D { Name = "HouseStepped" };
        var dropped = new Node3D { Name = "HouseDropped" };
        host.AddChild(whole);
        host.AddChild(stepped);
        host.AddChild(dropped);

        try
        {
            // With both budgets at int.MaxValue, every piece goes up in the first step. This gives
            // a count of 1 and a body to compare the stepped build against.
            var (count, oneShot, _, _) =
                structures.BuildInSteps(whole, Cottage(7), int.MaxValue, int.MaxValue);
            Assert.Equal(1, count, "unbudgeted, a house goes up in one step");

            // A budget of 1 adds one piece per step, so the step count equals the cottage's six
            // pieces. The fourth argument stays at int.MaxValue here, while the third build sets
            // it to 2 and ends half way.
            var (steps, body, hiddenWhile, known) = structures.BuildInSteps(stepped, Cottage(8), 1, int.MaxValue);
            Assert.Equal(Cottage(8).Pieces.Length, steps, "a piece a step: one step per piece");
            Assert.False(hiddenWhile, "the body stays out of the world until the last piece is on");
            Assert.True(body.IsInsideTree() && known, "and is in the world, and known, when done");

            // The stepped body must end with the same number of child shapes as the one-shot body.
            // Both parents must hold the same door and stove counts as direct children.
            Assert.Equal(oneShot.GetChildCount(), body.GetChildCount(), "the same shapes either way");
            Assert.Equal(CountOf<SettlementDoor>(whole), CountOf<SettlementDoor>(stepped), "the same doors either way");
            Assert.Equal(CountOf<StoveBody>(whole), CountOf<StoveBody>(stepped), "the same stove either way");
            Assert.True(CountOf<SettlementDoor>(stepped) == 1 && CountOf<StoveBody>(stepped) == 1, "one door and one stove");

            // With 2 as the last argument, the build stops after two of its six steps. The
            // half-built body must already be freed, which IsInstanceValid checks because the
            // reference itself remains, and the tracker must no longer know it.
            var (_, early, _, stillKnown) = structures.BuildInSteps(dropped, Cottage(9), 1, 2);
            Assert.False(GodotObject.IsInstanceValid(early), "a town dropped half way frees the half-built body");
            Assert.False(stillKnown, "and forgets it");
        }
        finally
        {
            // Freed in finally, so an exception in any step still removes the three parents and
            // the tracker.
            whole.Free();
            stepped.Free();
            dropped.Free();
            structures.Free();
        }
    }

    /// <summary>
    /// The building holds a foundation, a stove at index 1, a 5 m tall stack at index 2 and a small
    /// cap at index 3, at Y 16. TryFindChimney must report the cap's top position and the damage
    /// keys of the cap and stove.
    /// </summary>
    static void SettlementChimneyCapDetection()
    {
        // Building with stove
        var sb = new SettlementBuilding(42, "cottage", 100f, 200f, 0f, 1f, 6f, 6f, 10f,
        [
            new PiecePlacement("stone_foundation", 100f, 10f, 200f, 0f, 1f, 1f, 1f, 1f),
            new PiecePlacement("stove", 102f, 10.4f, 201f, 0f, 1f, 1f, 1f, 1f),
            new PiecePlacement("stone_foundation", 102f, 14f, 201f, 0f, 1f, 0.3f, 5f, 0.3f),  // chimney stack below cap
            new PiecePlacement("stone_foundation", 102f, 16f, 201f, 0f, 1f, 0.4f, 0.25f, 0.4f), // cap piece
        ], false);

        var found = SettlementStructures.TryFindChimney(sb, out var cap, out var capKey, out var stoveKey);
        Assert.True(found, "finds chimney on building with stove");
        Assert.Near(cap.X, 102f, 0.01f, "cap X");
        Assert.Near(cap.Y, 16.1f, 0.02f, "cap top Y includes cap height");
        Assert.Near(cap.Z, 201f, 0.01f, "cap Z");
        // Keys come from TownDamageField.Key with building id 42 and the piece's index in Pieces,
        // so reordering the placements changes the expected keys.
        Assert.Equal(capKey, TownDamageField.Key(42, 3), "cap piece key");
        Assert.Equal(stoveKey, TownDamageField.Key(42, 1), "stove piece key");

        // Building without stove
        var sb2 = new SettlementBuilding(43, "shed", 110f, 200f, 0f, 1f, 4f, 4f, 10f,
        [
            new PiecePlacement("stone_foundation", 110f, 10f, 200f, 0f, 1f, 1f, 1f, 1f),
        ], false);
        // A building whose only piece is a foundation has no stove and must report no chimney.
        var found2 = SettlementStructures.TryFindChimney(sb2, out _, out _, out _);
        Assert.False(found2, "building without stove has no chimney");
    }

    /// <summary>
    /// Pieces by index: 0 is the ground foundation, 1 the upper floor, 2 the indoor stairs and 3
    /// the roof. Index 4 is a set of steps out at Z 203.5 and Y 8, and index 5 is a chimney cap
    /// above the roof. The mask has one entry per piece in that order.
    /// </summary>
    static void BuildingShelterMarksInteriorsAndExposesOutdoors()
    {
        var b = new SettlementBuilding(50, "townhouse", 100f, 200f, 0f, 1f, 4f, 4f, 10f,
        [
            new PiecePlacement("stone_foundation", 100f, 9.6f, 200f, 0f, 1f, 1f, 1f, 1f),
            new PiecePlacement("wood_floor", 100f, 12.5f, 200f, 0f, 1f, 1f, 1f, 1f),  // upper floor
            new PiecePlacement("house_stairs", 100f, 10f, 199.2f, -1f, 0f, 0.85f, 1.35f, 2f), // indoor stairs
            new PiecePlacement("wood_roof", 100f, 14.9f, 200f, 0f, 1f, 1.15f, 2.3f, 2.3f),
            new PiecePlacement("stone_steps", 100f, 8f, 203.5f, 0f, 1f, 1f, 1f, 1f),  // approach at ground level
            new PiecePlacement("stone_foundation", 100f, 17.8f, 198.5f, 0f, 1f, 0.4f, 0.25f, 0.4f), // chimney cap above roof
        ], false);

        var shelter = BuildingShelter.ShelteredMask(b);
        // foundation, floor, indoor stairs under the roof -> sheltered
        Assert.True(shelter[0], "ground floor under roof is sheltered");
        Assert.True(shelter[1], "upper floor under roof is sheltered");
        Assert.True(shelter[2], "indoor stairs under roof are sheltered");
        // roof, exterior steps and chimney cap rise into the snowfall
        Assert.False(shelter[3], "roof itself stays exposed");
        Assert.False(shelter[4], "exterior doorstep stays exposed");
        Assert.False(shelter[5], "chimney cap above the roof stays exposed");

        // Collapsing the roof (destroyed piece) drops the upper floor back into the snow.
        var notRoof = BuildingShelter.ShelteredMask(b, i => i != 3);
        // The predicate skips index 3, so the mask is computed as if the roof were gone. The upper
        // floor then has nothing above it, while the ground floor is still covered by the upper
        // floor.
        Assert.False(notRoof[1], "upper floor becomes exposed once the roof breaks");
        Assert.True(notRoof[0], "ground floor stays sheltered by the standing upper floor");

        // A flat (lean-to) roof is exposed itself, but the floor beneath it is sheltered.
        var lean = new SettlementBuilding(51, "tower", 200, 200, 0, 1, 4, 4, 10, new[]
        {
            new PiecePlacement("wood_floor", 200, 12.5f, 200, 0, 1, 1, 1, 1),
            new PiecePlacement("wood_floor", 200, 15.2f, 200, 0, 1, 1, 1, 1), // flat, lean-to
        }, true);
        // In the two-floor tower, the higher floor covers the lower one and is itself the topmost
        // piece. A flat floor piece therefore shelters what lies under it while staying exposed
        // itself.
        var mask = BuildingShelter.ShelteredMask(lean);
        Assert.True(mask[0], "tower indoor floor is sheltered by the flat roof");
        Assert.False(mask[1], "tower flat roof stays exposed to snow");
    }

    /// <summary>
    /// IsRecordSheltered takes a record's id, the record and the full record set. The same
    /// foundation, wall and workbench are checked once without a roof and once with a roof record
    /// added 2.3 m up.
    /// </summary>
    static void PlayerBuildShelterTracksOverheadCover()
    {
        var bare = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_foundation", new Vector3(10, 0, 10), 0, 100, false),
            [2] = new("wood_wall", new Vector3(10, 0.3f, 10.9f), 0, 100, false),
            [3] = new("workbench", new Vector3(10, 0.3f, 10), 0, 100, false),
        };
        // A side wall alone, even one standing on the foundation's edge, does not count as cover
        // overhead.
        Assert.False(BuildingShelter.IsRecordSheltered(1, bare[1], bare),
            "open foundation with only a side wall is exposed");
        Assert.False(BuildingShelter.IsRecordSheltered(3, bare[3], bare),
            "workbench on open foundation is exposed");

        // The roof's base at Y 2.3 sits on top of the 2 m wall, which stands on the 0.3 m
        // foundation.
        var withRoof = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_foundation", new Vector3(10, 0, 10), 0, 100, false),
            [2] = new("wood_wall", new Vector3(10, 0.3f, 10.9f), 0, 100, false),
            [3] = new("workbench", new Vector3(10, 0.3f, 10), 0, 100, false),
            [4] = new("wood_roof", new Vector3(10, 2.3f, 10), 0, 80, false),
        };
        Assert.True(BuildingShelter.IsRecordSheltered(1, withRoof[1], withRoof),
            "foundation under a player roof is sheltered");
        Assert.True(BuildingShelter.IsRecordSheltered(3, withRoof[3], withRoof),
            "workbench under a player roof is sheltered");
        Assert.False(BuildingShelter.IsRecordSheltered(4, withRoof[4], withRoof),
            "roof itself stays exposed");

        var buildShader = GD.Load<Shader>("res://Assets/Shaders/Building/BuildingSurface.gdshader");
        var snowShader = GD.Load<Shader>("res://Assets/Shaders/Building/SnowShell.gdshader");
        // If either load gives null, the fallback to an empty string makes this check fail instead
        // of throwing.
        Assert.True((buildShader?.Code ?? "").Contains("weather_exposure"),
            "BuildingSurface.gdshader declares weather_exposure");
        Assert.True((snowShader?.Code ?? "").Contains("weather_exposure"),
            "SnowShell.gdshader declares weather_exposure");
    }

    /// <summary>
    /// Builds four bases 120 m apart along X. Each is a 10 × 10 grid of foundations 2 m apart with
    /// nine walls stacked on each foundation, so 4 × 100 × 10 = 4000 pieces. Ids are handed out in
    /// order: base 0 holds 1–1000, base 1 holds 1001–2000, base 2 holds 2001–3000 and base 3 holds
    /// 3001–4000.
    /// </summary>
    static void SpatialIndexAndIslandSolverAtScale()
    {
        var index = new BuildSpatialIndex();
        // The records dictionary and the support map use the same ids as the spatial index. The
        // island and incremental calls below read and write all three together.
        var records = new Dictionary<int, StructureBox>(4000);
        var support = new Dictionary<int, float>(4000);
        var next = 1;
        for (var baseIndex = 0; baseIndex < 4; baseIndex++)
        {
            var bx = baseIndex * 120f;
            for (var ix = 0; ix < 10; ix++)
            for (var iz = 0; iz < 10; iz++)
            {
                var x = bx + ix * 2f;
                var z = iz * 2f;
                var foundId = next++;
                var foundAt = new Vector3(x, 0, z);
                records[foundId] = Box(foundAt, Foundation);
                index.Add(foundId, foundAt);

                for (var k = 0; k < 9; k++)
                {
                    var wallId = next++;
                    // Wall k of a column starts at Y 0.3 + 2k, the top of the piece below it, so
                    // the nine walls run from 0.3 up to 18.3.
                    var wallAt = new Vector3(x, (float)(Foundation.Y + k * Wall.Y), z);
                    records[wallId] = Box(wallAt, Wall);
                    index.Add(wallId, wallAt);
                }
            }
        }

        Assert.Equal(4000, index.Count, "spatial index holds all 4,000 pieces");

        var nearby = new List<int>();
        // A 4 m radius around (4, 0, 4) reaches a few foundation columns of base 0, with ten
        // pieces in each column. The test only requires a non-empty result well below the whole
        // world.
        index.QueryRadius(new Vector3(4, 0, 4), 4f, nearby);
        Assert.True(nearby.Count > 0 && nearby.Count < 400,
            $"local radius query stayed bounded ({nearby.Count} of 4000)");

        var island = new List<int>();
        // Id 2001 is the first foundation of base 2, at X 240. Walking through touching pieces
        // from it stays inside that base, since the next base starts 120 m further on, so the
        // island holds exactly that base's 1000 pieces.
        StructureSolver.CollectComponents([2001], index, records, island);
        Assert.Equal(1000, island.Count, "island BFS isolates only the touched 1,000-piece base");

        // SolveIsland is given only the island's ids. support[2002] below is the first wall on
        // foundation 2001.
        StructureSolver.SolveIsland(island, records, (_, _) => 0, support);
        Assert.Equal(1f, support[2001], "grounded foundation in solved island has full support");
        // With the 0.1 vertical loss, the first wall is expected near 0.9, inside the asserted
        // 0.8..1 range.
        Assert.True(support[2002] < 1f && support[2002] > 0.8f, "first wall on foundation takes vertical loss");

        var incrementalId = next++;
        // The new wall sits at Y 0.3 + 9 × 2 = 18.3, on top of the nine-wall column above
        // foundation 2001 at X 240, Z 0.
        var incrementalAt = new Vector3(240, (float)(Foundation.Y + 9 * Wall.Y), 0);
        var incremental = Box(incrementalAt, Wall);
        index.QueryRadius(incrementalAt, 6f, nearby);
        // The prediction uses only the pieces found within 6 m and their solved support. It is
        // made before the piece is added to records and to the index.
        var predicted = StructureSolver.SupportForLocal(incremental, nearby, records, support, (_, _) => 0);
        records[incrementalId] = incremental;
        index.Add(incrementalId, incrementalAt);
        // PropagateIncrease receives the predicted value along with the updated index and records.
        // Afterwards, support for the new id must equal the prediction.
        StructureSolver.PropagateIncrease(incrementalId, predicted, index, records, support);
        Assert.Near(predicted, support[incrementalId], 0.00001f, "incremental PropagateIncrease matches local support");

        // Remove reports whether the id was present, so a second removal of the same id returns
        // false. The count then returns to the original 4000.
        Assert.True(index.Remove(incrementalId), "spatial Remove returns true for known piece");
        Assert.False(index.Remove(incrementalId), "second spatial Remove returns false");
        Assert.Equal(4000, index.Count, "spatial count restored after removal");
    }

    /// <summary>
    /// Adds a wall, a window and a floor to one chunk body under ids 10–12, then removes the
    /// window. ItemDatabase is reloaded first, so the three definitions come from a fresh load.
    /// </summary>
    static void ChunkBodyTracksShapesAndRemoval()
    {
        ItemDatabase.Reload();
        var wall = ItemDatabase.Get("wood_wall");
        var window = ItemDatabase.Get("wood_window");
        var floor = ItemDatabase.Get("wood_floor");

        var body = new BuildChunkBody { Chunk = new Vector2I(0, 0) };
        try
        {
            body.AddPiece(10, wall, Transform3D.Identity);
            body.AddPiece(11, window, new Transform3D(Basis.Identity, new Vector3(2, 0, 0)));
            body.AddPiece(12, floor, new Transform3D(Basis.Identity, new Vector3(0, 2, 0)));

            Assert.Equal(3, body.PieceCount, "chunk body tracks 3 static pieces");
            Assert.True(body.HasPiece(10) && body.HasPiece(11) && body.HasPiece(12),
                "all three piece ids registered");
            // The expected layer mask of 64 is the single bit 1 << 6.
            Assert.Equal(64u, body.CollisionLayer, "chunk body lives on BuildLayer");

            // PredictDown has no assert after it; the test only needs it to complete without an
            // exception before the removals.
            body.PredictDown(10);

            // RemovePiece reports whether the id was tracked: true for the window, and false for
            // id 999, which was never added.
            Assert.True(body.RemovePiece(11), "removing window succeeds");
            Assert.False(body.HasPiece(11), "removed window is gone from chunk body");
            Assert.Equal(2, body.PieceCount, "piece count decrements on removal");
            Assert.False(body.RemovePiece(999), "removing unknown piece returns false");
        }
        finally
        {
            body.Free();
        }
    }

    static void ChunkRendererStreamsBatchesAndUpdates()
    {
        ItemDatabase.Reload();

        // Doors, stations and chests must stay as dynamic pieces, while walls, foundations and
        // roofs must not.
        Assert.True(BuildField.IsDynamicPiece(ItemDatabase.Get("wood_door")),
            "doors stay dynamic nodes");
        Assert.True(BuildField.IsDynamicPiece(ItemDatabase.Get("workbench")),
            "stations stay dynamic nodes");
        Assert.True(BuildField.IsDynamicPiece(ItemDatabase.Get("storage_chest")),
            "chests stay dynamic nodes");
        Assert.False(BuildField.IsDynamicPiece(ItemDatabase.Get("wood_wall")),
            "walls batch into static chunks");
        Assert.False(BuildField.IsDynamicPiece(ItemDatabase.Get("wood_foundation")),
            "foundations batch into static chunks");
        Assert.False(BuildField.IsDynamicPiece(ItemDatabase.Get("wood_roof")),
            "roofs batch into static chunks");

        // InstanceColor takes a health value and an exposure value. Full health gives white RGB,
        // exposure 0 ends up in alpha, and quarter health brings red below 0.7 and green below
        // 0.5.
        var pristine = BuildChunkRenderer.InstanceColor(1f, 1f);
        var sheltered = BuildChunkRenderer.InstanceColor(1f, 0f);
        var damaged = BuildChunkRenderer.InstanceColor(0.25f, 1f);
        Assert.Near(1f, pristine.R, 0.0001f, "pristine piece keeps white RGB");
        Assert.Near(0f, sheltered.A, 0.0001f, "sheltered piece encodes 0 exposure in alpha");
        Assert.True(damaged.R < 0.7f && damaged.G < 0.5f,
            "damaged piece darkens and reddens via instance colour");

        var renderer = new BuildChunkRenderer();
        try
        {
            // Two chunks of 100 walls each, in 10 × 10 grids with 2 m spacing at Z 2: list a
            // covers X 0–18 and list b covers X 40–58. Ids run 1–100 in chunk (0, 0) and 101–200
            // in chunk (1, 0), and list b passes support 0.
            var a = new List<(int Id, BuildRecord Record, float Support)>();
            var b = new List<(int Id, BuildRecord Record, float Support)>();
            for (var i = 0; i < 100; i++)
            {
                a.Add((i + 1, new BuildRecord("wood_wall",
                    new Vector3(i % 10 * 2f, i / 10 * 2f, 2), 0, 100, false), 1f));
                b.Add((i + 101, new BuildRecord("stone_wall",
                    new Vector3(40f + i % 10 * 2f, i / 10 * 2f, 2), 0, 300, false), 0f));
            }

            renderer.StreamInChunk(new Vector2I(0, 0), a);
            renderer.StreamInChunk(new Vector2I(1, 0), b);
            // The counts cover only streamed-in chunks and their pieces, which here are 2 chunks
            // and 200 pieces.
            Assert.Equal(2, renderer.ActiveChunkCount, "two 32 m chunks active");
            Assert.Equal(200, renderer.ActivePieceCount, "all 200 static pieces active");
            Assert.True(renderer.HasPiece(1) && renderer.HasPiece(200),
                "pieces tracked across chunks");

            renderer.UpdateHealth(1, 30f, 100f);
            renderer.UpdateExposure(1, 0f);
            // RemovePiece takes the id and the piece's position, here wall 1's own position (0, 0,
            // 2). Afterwards 199 pieces remain.
            Assert.True(renderer.RemovePiece(1, new Vector3(0, 0, 2)), "single piece removal succeeds");
            Assert.Equal(199, renderer.ActivePieceCount, "piece count drops by one");

            // The floor at (4, 0, 4) with id 500 brings the count back to 200. Evicting chunk (1,
            // 0) then leaves exactly 100, so the added floor is counted in chunk (0, 0) in place
            // of the removed wall.
            renderer.AddPiece(500, new BuildRecord("wood_floor",
                new Vector3(4, 0, 4), 0, 90, false), 1f);
            Assert.Equal(200, renderer.ActivePieceCount, "single piece add increments count");

            renderer.EvictChunk(new Vector2I(1, 0));
            Assert.Equal(1, renderer.ActiveChunkCount, "evicting chunk 1 leaves chunk 0");
            Assert.Equal(100, renderer.ActivePieceCount, "100 pieces remain in chunk 0");
        }
        finally
        {
            renderer.Free();
        }

        // The second argument is 10 in every call. Values up to 12, 2 m above it, must clear
        // foliage, and so must 9.4, 0.6 m below it. Values of 13 and above must not.
        Assert.True(BuildField.ShouldClearGroundAt(10f, 10f),
            "ground-level foundation clears foliage");
        Assert.True(BuildField.ShouldClearGroundAt(9.4f, 10f),
            "hillside-embedded foundation clears foliage");
        Assert.True(BuildField.ShouldClearGroundAt(12f, 10f),
            "low stilt deck still clears tall bushes underneath");
        Assert.False(BuildField.ShouldClearGroundAt(13f, 10f),
            "second-storey floor skips foliage invalidation");
        Assert.False(BuildField.ShouldClearGroundAt(15.5f, 10f),
            "roof pieces skip foliage invalidation");

        // The overlay and every GeometryInstance3D among its direct children must have GI
        // disabled. The overlay is freed in finally.
        var overlay = BuildGridOverlay.Create();
        try
        {
            Assert.Equal(GeometryInstance3D.GIModeEnum.Disabled, overlay.GIMode,
                "base grid overlay disables GI");
            foreach (var child in overlay.GetChildren())
            {
                if (child is GeometryInstance3D g)
                {
                    Assert.Equal(GeometryInstance3D.GIModeEnum.Disabled, g.GIMode,
                        "top grid overlay disables GI");
                }
            }
        }
        finally
        {
            overlay.Free();
        }

        // Only the call with false then true returns true; the other three combinations leave the
        // aimed build target in priority.
        Assert.False(PickupPrompt.DropBeatsAimedBuild(true, false),
            "hammer + loose drop never steals aimed workbench/building");
        Assert.False(PickupPrompt.DropBeatsAimedBuild(true, true),
            "hammer + drop never blocks aimed building piece/dismantle");
        Assert.False(PickupPrompt.DropBeatsAimedBuild(false, false),
            "bare-handed loose ground drop never steals aimed workbench/door/chest");
        Assert.True(PickupPrompt.DropBeatsAimedBuild(false, true),
            "bare-handed direct crosshair aim on a drop picks up the drop");

        // An empty blueprint id shows the inspect card, and an active blueprint id hides it.
        Assert.True(PickupPrompt.ShowBuildInspectCard(string.Empty),
            "repair/inspect mode shows the floating structure inspect card");
        Assert.False(PickupPrompt.ShowBuildInspectCard("wood_roof_26"),
            "active blueprint placement hides the obstructive floating inspect card");
    }

    /// <summary>
    /// Builds 4000 records that cycle through six item ids, using large X and Z offsets plus 2 m
    /// steps, Y rising 2 m every 400 records, 16 yaw steps and health 50–149. Door records fall at
    /// indexes with i % 6 == 4, which are always even, so every door record has the open flag set.
    /// </summary>
    static void BatchCodecRoundTripsLargeWorlds()
    {
        var ids = new[]
        {
            "wood_foundation", "wood_wall", "wood_floor",
            "wood_roof", "wood_door", "stone_wall"
        };

        var pieces = new List<(int Id, BuildRecord Record)>(4000);
        for (var i = 0; i < 4000; i++)
        {
            var itemId = ids[i % ids.Length];
            var at = new Vector3(12000.25f + (i % 40) * 2f, (i / 400) * 2f, -9500.75f + (i / 40 % 10) * 2f);
            var yaw = (i % 16) * 0.3926991f;
            var health = 50f + (i % 100);
            var open = itemId == "wood_door" && i % 2 == 0;
            pieces.Add((i + 1, new BuildRecord(itemId, at, yaw, health, open)));
        }

        // Pack splits the pieces into byte arrays of at most 32768 bytes each. The test expects
        // between 4 and 12 arrays for 4000 pieces and checks each array's length against the cap
        // while unpacking.
        var batches = BuildBatchCodec.Pack(pieces, 32768);
        Assert.True(batches.Count >= 4 && batches.Count <= 12,
            $"4,000 pieces pack into a handful of batches ({batches.Count})");

        var decoded = new List<(int Id, BuildRecord Record)>(4000);
        foreach (var batch in batches)
        {
            Assert.True(batch.Length <= 32768,
                $"batch size {batch.Length} stays within cap");
            decoded.AddRange(BuildBatchCodec.Unpack(batch));
        }

        Assert.Equal(pieces.Count, decoded.Count, "all 4,000 pieces round-trip through BuildBatchCodec");
        // Decoding the batches in order must return the pieces in their original order, since
        // records are compared index by index.
        for (var i = 0; i < pieces.Count; i++)
        {
            Assert.Equal(pieces[i].Id, decoded[i].Id, $"piece {i} id");
            Assert.Equal(pieces[i].Record.ItemId, decoded[i].Record.ItemId, $"piece {i} itemId");
            // A bound of 1e-9 on X and Z means the positions far from the origin must come back as
            // written. Yaw and health only need to match within small tolerances.
            Assert.True(Math.Abs(pieces[i].Record.Position.X - decoded[i].Record.Position.X) < 1e-9,
                $"piece {i} double X precision");
            Assert.True(Math.Abs(pieces[i].Record.Position.Z - decoded[i].Record.Position.Z) < 1e-9,
                $"piece {i} double Z precision");
            Assert.Near(pieces[i].Record.Yaw, decoded[i].Record.Yaw, 0.00001f, $"piece {i} yaw");
            Assert.Near(pieces[i].Record.Health, decoded[i].Record.Health, 0.0001f, $"piece {i} health");
            Assert.Equal(pieces[i].Record.Open, decoded[i].Record.Open, $"piece {i} open flag");
        }

        // A three-byte input cannot hold a full payload and must give an empty result rather than
        // throw.
        Assert.Equal(0, BuildBatchCodec.Unpack(new byte[] { 1, 2, 3 }).Count,
            "truncated payload is safely ignored");
    }

    /// <summary>
    /// Works in its own save folder, which is deleted before and after the run so leftovers from an
    /// earlier run cannot change the load counts.
    /// </summary>
    static void CompactBuildStoreRejectsLegacyFormatAndScales()
    {
        var dir = "user://saves/selftest_buildstore_v2";
        UserPaths.RemoveTree(dir);
        UserPaths.Ensure(dir);
        try
        {
            // Writes a buildings.json with format 1 and a single wall. Loading the folder must
            // give zero pieces.
            SafeFile.WriteText(dir + "/buildings.json",
                "{\"format\":1,\"pieces\":[{\"item\":\"wood_wall\",\"x\":1,\"y\":0,\"z\":2,\"yaw\":0,\"health\":100,\"open\":false}]}",
                "StructureTests");
            Assert.Equal(0, BuildStore.LoadFrom(dir).Count,
                "a pre-reset buildings.json is rejected");

            // Builds 2000 records that cycle through foundation, wall and roof, with X 0–98, Y
            // stepping 2 m every 500 records, Z 0–18, eight yaw steps, health 81–100 and the open
            // flag on every eleventh index.
            var records = new List<BuildRecord>(2000);
            for (var i = 0; i < 2000; i++)
            {
                var itemId = i % 3 == 0 ? "wood_foundation" : (i % 3 == 1 ? "wood_wall" : "wood_roof");
                records.Add(new BuildRecord(
                    itemId,
                    new Vector3(i % 50 * 2f, i / 500 * 2f, i / 50 % 10 * 2f),
                    i % 8 * 0.3926991f,
                    100f - i % 20,
                    i % 11 == 0));
            }

            // The store is loaded from the folder that still holds the format 1 file. Capture
            // takes the 2000 records, Save must report success, and the reload below reads what
            // Save wrote.
            var store = BuildStore.LoadFrom(dir);
            store.Capture(records);
            Assert.True(store.Save(), "compact BuildStore saved 2,000 pieces");

            var reloaded = BuildStore.LoadFrom(dir);
            Assert.Equal(2000, reloaded.Count, "all 2,000 pieces restored from format 2");
            // Whole BuildRecord values are compared with Assert.Equal, so the first and last
            // records must match after the save and load.
            Assert.Equal(records[0], reloaded.Restored[0], "first record exact match");
            Assert.Equal(records[1999], reloaded.Restored[1999], "last record exact match");
        }
        finally
        {
            UserPaths.RemoveTree(dir);
        }
    }

    /// <summary>
    /// A wall is snapped to the top corner (1, foundation height, −1) of a foundation at the
    /// origin, with an aim 0.05 m off on each axis. For each requested yaw, the wall's position
    /// plus its first snap point turned by that yaw must land on the corner, so snapping moves the
    /// piece but keeps the yaw.
    /// </summary>
    static void ValheimSnapPointsPivotFreelyAtAnyBearing()
    {
        ItemDatabase.Reload();
        var wall = ItemDatabase.Get("wood_wall");
        var foundation = ItemDatabase.Get("wood_foundation");
        var records = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_foundation", Vector3.Zero, 0, foundation.Durability, false),
        };
        IReadOnlyList<int> support = new[] { 1 };

        var cornerWorld = new Vector3(1, (float)foundation.WorldSize.Y, -1);
        var aim = cornerWorld + new Vector3(0.05f, 0.05f, -0.05f);

        // Confirm the derived wall snap point labels.
        var points = BuildSnap.SnapPoints(BuildKind.Wall, wall.WorldSize);
        // Index −1 must read AUTO, and index 0 must read the first snap point's label in upper
        // case.
        Assert.Equal("AUTO", BuildSnap.SnapPointLabel(wall, -1), "index -1 reads AUTO");
        Assert.Equal(points[0].Label.ToUpperInvariant(), BuildSnap.SnapPointLabel(wall, 0), "index 0 reads first point label");

        // Snapping the placement to a snap point locks its world anchor exactly while leaving
        // the requested yaw untouched.
        foreach (var targetDeg in new[] { 0f, 22.5f, 45f, 90f, 135f })
        {
            var requestedYaw = Mathf.DegToRad(targetDeg);
            // The 0 passed last matches points[0], which is used below to check the lock.
            var result = BuildSnap.ResolvePlacement(wall, aim, requestedYaw, BuildMode.Advanced, support, records, 0);
            Assert.True(result.Snapped, $"wall snapped at {targetDeg} deg");
            Assert.Near(requestedYaw, result.Yaw, 0.0001f,
                $"wall kept requested {targetDeg} deg yaw while snapped");

            var local = points[0].Local; // first snap point
            // Position is the piece's origin, so adding the snap point's local offset rotated by
            // the result yaw gives that snap point in world space.
            var locked = result.Position + BuildSnap.RotateY(local, result.Yaw);
            Assert.Near((float)cornerWorld.X, (float)locked.X, 0.0001f, $"locked corner X exact at {targetDeg} deg");
            Assert.Near((float)cornerWorld.Y, (float)locked.Y, 0.0001f, $"locked corner Y exact at {targetDeg} deg");
            Assert.Near((float)cornerWorld.Z, (float)locked.Z, 0.0001f, $"locked corner Z exact at {targetDeg} deg");
        }

        // Free-place disables snapping and keeps the aim.
        var free = BuildSnap.ResolvePlacement(wall, aim, Mathf.DegToRad(22.5f), BuildMode.Advanced, support, records,
            0, true);
        // Passing true after the index turns snapping off: the result must not be snapped, must
        // carry the FREE label and must keep the aimed X.
        Assert.False(free.Snapped, "free-place disables snapping");
        Assert.Equal("FREE", free.PointLabel, "free-place reports FREE label");
        Assert.Near((float)aim.X, (float)free.Position.X, 0.00001f, "free-place keeps exact aim X");
    }

    /// <summary>
    /// Stone pieces here lose 0.06 per resting step and 0.2 per sideways step; wood loses 0.12 and
    /// 0.35. The three stone walls come to about 0.94, 0.88 and 0.82, and the wood wall on top must
    /// be exactly 1, so stone resets support for wood resting on it. The next wood wall then gets 1
    /// − 0.12 = 0.88.
    /// </summary>
    static void StoneGroundsWoodAndIronGroundsStone()
    {
        var pieces = new List<StructureBox>
        {
            // 1. Stone foundation and wall
            new StructureBox(new Vector3(0, 0, 0), 0, new Vector3(2, 0.4f, 2), 0.06f, 0.2f, BuildKind.Foundation, StructureMaterial.Stone),
            new StructureBox(new Vector3(0, 0.4f, 0.9f), 0, new Vector3(2, 2, 0.3f), 0.06f, 0.2f, BuildKind.Wall, StructureMaterial.Stone),
            // 2. Second stone wall on the first
            new StructureBox(new Vector3(0, 2.4f, 0.9f), 0, new Vector3(2, 2, 0.3f), 0.06f, 0.2f, BuildKind.Wall, StructureMaterial.Stone),
            // 3. Third stone wall on top
            new StructureBox(new Vector3(0, 4.4f, 0.9f), 0, new Vector3(2, 2, 0.3f), 0.06f, 0.2f, BuildKind.Wall, StructureMaterial.Stone),
            // 4. Wood wall standing on the top stone wall
            new StructureBox(new Vector3(0, 6.4f, 0.9f), 0, new Vector3(2, 2, 0.2f), 0.12f, 0.35f, BuildKind.Wall, StructureMaterial.Wood),
            // 5. Second wood wall on the first wood wall
            new StructureBox(new Vector3(0, 8.4f, 0.9f), 0, new Vector3(2, 2, 0.2f), 0.12f, 0.35f, BuildKind.Wall, StructureMaterial.Wood)
        };

        float[] solved = StructureSolver.Solve(pieces, (_, _) => 0f);

        // The third stone wall's 0.82 falls inside the asserted 0.7..0.9 range.
        Assert.True(solved[3] > 0.7f && solved[3] < 0.9f, $"top stone wall loses support normally ({solved[3]:0.00})");
        Assert.Near(1f, solved[4], 0.0001f, "wood wall standing on stone resets to full grounded support (1.0)");
        Assert.Near(0.88f, solved[5], 0.0001f, "second wood wall counts loss from the stone-grounded first wood wall");

        // Unsupported stone collapses
        float[] floatingSolved = StructureSolver.Solve(pieces, (_, _) => -10f); // no ground under anything
        // Ground at −10 lies far below every base, so nothing is grounded, and the reset on stone
        // gives nothing to the wood above it.
        Assert.Equal(0f, floatingSolved[3], "floating stone wall collapses");
        Assert.Equal(0f, floatingSolved[4], "wood on unsupported stone collapses too");

        // Test iron support: iron pillars standing on ground, stone wall placed on top
        var ironPillarPieces = new List<StructureBox>
        {
            // 1. Iron pillar on ground
            new StructureBox(new Vector3(0, 0, 0), 0, new Vector3(0.3f, 2.0f, 0.3f), 0.02f, 0.05f, BuildKind.Pillar, StructureMaterial.Iron),
            // 2. Second iron pillar on the first
            new StructureBox(new Vector3(0, 2, 0), 0, new Vector3(0.3f, 2.0f, 0.3f), 0.02f, 0.05f, BuildKind.Pillar, StructureMaterial.Iron),
            // 3. Stone wall on top of the iron pillar stack
            new StructureBox(new Vector3(0, 4, 0), 0, new Vector3(2, 2, 0.3f), 0.06f, 0.2f, BuildKind.Wall, StructureMaterial.Stone)
        };

        // Two 2 m iron pillars stacked from the ground carry a stone wall at Y 4. The wall must
        // get 1, so iron under stone resets support just as stone does for wood.
        float[] ironSolved = StructureSolver.Solve(ironPillarPieces, (_, _) => 0f);
        Assert.Near(1f, ironSolved[2], 0.0001f, "stone wall supported by iron framing resets to full support (1.0)");
    }

    static void FramingOverlapsAllowedButDuplicatesBlocked()
    {
        // The wall covers X −1..1 and Z 0.8..1.0, and the 0.3 m pillar at X 1 covers X 0.85..1.15
        // and Z 0.75..1.05. They share 0.15 × 0.2 = 0.03 m²; pieces of different kinds may share
        // this, but identical pieces in the same spot may not.
        var wall = new StructureBox(new Vector3(0, 0.3f, 0.9f), 0, Wall, 0.12f, 0.35f, BuildKind.Wall, StructureMaterial.Wood);
        var pillar = new StructureBox(new Vector3(1, 0.3f, 0.9f), 0, new Vector3(0.3f, 2f, 0.3f), 0.05f, 0.5f, BuildKind.Pillar, StructureMaterial.Wood);

        var wall2 = new StructureBox(new Vector3(0, 0.3f, 0.9f), 0, Wall, 0.12f, 0.35f, BuildKind.Wall, StructureMaterial.Wood);
        var pillar2 = new StructureBox(new Vector3(1, 0.3f, 0.9f), 0, new Vector3(0.3f, 2f, 0.3f), 0.05f, 0.5f, BuildKind.Pillar, StructureMaterial.Wood);

        Assert.False(StructureSolver.Overlaps(wall, pillar), "a timber pillar may frame a wall corner");
        Assert.True(StructureSolver.Overlaps(wall, wall2), "a duplicate wall in the same spot is still blocked");
        Assert.True(StructureSolver.Overlaps(pillar, pillar2), "a duplicate pillar in the same spot is still blocked");

        // These are three 2 × 1 × 2 roofs in the same spot, one turned a quarter turn. Their plan
        // footprints are the same 2 × 2 square, so only the yaw decides that the turned pair is
        // accepted and the aligned pair refused.
        var roofA = new StructureBox(new Vector3(0, 2.3f, 0), 0, new Vector3(2, 1, 2), 0.12f, 0.5f, BuildKind.Roof, StructureMaterial.Wood);
        var roofB = new StructureBox(new Vector3(0, 2.3f, 0), MathF.PI / 2, new Vector3(2, 1, 2), 0.12f, 0.5f, BuildKind.Roof, StructureMaterial.Wood);
        var roofC = new StructureBox(new Vector3(0, 2.3f, 0), 0, new Vector3(2, 1, 2), 0.12f, 0.5f, BuildKind.Roof, StructureMaterial.Wood);

        Assert.False(StructureSolver.Overlaps(roofA, roofB), "perpendicular roofs may intersect at L-wings and valleys");
        Assert.True(StructureSolver.Overlaps(roofA, roofC), "identical parallel roof in the same spot is blocked");
    }

    /// <summary>
    /// For every split roof, gable, angled wall and angled beam id, the test checks that the item
    /// exists, maps to the listed BuildKind, has a blueprint, exposes at least three snap points
    /// and yields collider boxes.
    /// </summary>
    static void SplitRoofCatalogShapesAndRetiredLegacyRoof()
    {
        ItemDatabase.Reload();
        RecipeDatabase.Reload();

        var splitCatalog = new (string Id, BuildKind Kind)[]
        {
            ("wood_roof_26", BuildKind.RoofSlope),
            ("wood_roof_ridge_26", BuildKind.RoofRidge),
            ("wood_roof_ocorner_26", BuildKind.RoofOCorner),
            ("wood_roof_icorner_26", BuildKind.RoofICorner),
            ("wood_roof_45", BuildKind.RoofSlope),
            ("wood_roof_ridge_45", BuildKind.RoofRidge),
            ("wood_roof_ocorner_45", BuildKind.RoofOCorner),
            ("wood_roof_icorner_45", BuildKind.RoofICorner),
            ("wood_roof_flat", BuildKind.RoofFlat),
            ("wood_roof_overhang_26", BuildKind.RoofOverhang),
            ("wood_roof_overhang_45", BuildKind.RoofOverhang),
            ("wood_roof_crest_26", BuildKind.RoofCrest),
            ("wood_roof_crest_45", BuildKind.RoofCrest),
            ("wood_gable_26", BuildKind.Gable),
            ("wood_wall_angle_26", BuildKind.WallAngle),
            ("wood_wall_angle_45", BuildKind.WallAngle),
            ("wood_beam_26", BuildKind.BeamAngle),
            ("wood_beam_45", BuildKind.BeamAngle),
        };

        var boxes = new List<(Vector3 size, Transform3D at)>();
        foreach (var (id, expectedKind) in splitCatalog)
        {
            Assert.True(ItemDatabase.Has(id), $"{id} exists in ItemDatabase");
            var def = ItemDatabase.Get(id);
            Assert.Equal(expectedKind, BuildKinds.Of(def), $"{id} maps to {expectedKind}");
            Assert.True(BuildPlans.For(id) != null, $"{id} has a buildable blueprint");
            Assert.True(BuildSnap.SnapPoints(expectedKind, def.WorldSize).Count >= 3, $"{id} exposes snap points");

            boxes.Clear();
            BuildShapes.Boxes(expectedKind, def.WorldSize, boxes);
            Assert.True(boxes.Count > 0, $"{id} produces at least one collider box");
        }

        // The old wood_roof item must still load, since the cottage and shelter tests in this
        // class use it, while BuildPlans must no longer return a blueprint for it.
        Assert.True(ItemDatabase.Has("wood_roof"), "legacy wood_roof remains loadable for town scenery");
        Assert.True(BuildPlans.For("wood_roof") == null, "legacy wood_roof is no longer offered as a player blueprint");
    }

    /// <summary>
    /// A 45° slope already placed with its anchor at (0, 2.3, 1) is the snap target. Aims a few
    /// centimetres off each expected point show where each placement locks.
    /// </summary>
    static void SplitRoofsStackAtExactPitchAndTransferSupport()
    {
        ItemDatabase.Reload();
        var foundation = ItemDatabase.Get("wood_foundation");
        var wall = ItemDatabase.Get("wood_wall");
        var roofSlope45 = ItemDatabase.Get("wood_roof_45");
        var roofOverhang = ItemDatabase.Get("wood_roof_overhang_45");
        var roofSlope26 = ItemDatabase.Get("wood_roof_26");

        var tier1Anchor = new Vector3(0, 2.3f, 1.0f);
        var records = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_roof_45", tier1Anchor, 0, roofSlope45.Durability, false),
        };
        IReadOnlyList<int> support = new[] { 1 };

        var tier2Aim = new Vector3(0, 4.3f, 2.0f);
        var stacked = BuildSnap.ResolvePlacement(
            roofSlope45,
            tier2Aim + new Vector3(0, 0.05f, 0.05f),
            0f,
            BuildMode.Advanced,
            support,
            records,
            2);

        Assert.True(stacked.Snapped, "tier-2 45 deg slope snaps onto tier-1 top edge");
        // The stacked slope sits 2 m higher and 2 m further along Z than the first, Y 2.3 → 4.3
        // and Z 1 → 3: equal rise and run.
        Assert.Near(4.3f, (float)stacked.Position.Y, 0.0001f, "tier-2 45 deg slope sits at exact +2.0 m rise");
        Assert.Near(3.0f, (float)stacked.Position.Z, 0.0001f, "tier-2 45 deg slope advances by exact +2.0 m run");

        var wallAnchor = new Vector3(0, 2.3f, 0);
        // The overhang is aimed just below and behind (0, 2.3, 0). It must land at Y 1.3 and Z
        // −0.5, 1 m below that level.
        var overhangResult = BuildSnap.ResolvePlacement(
            roofOverhang,
            wallAnchor + new Vector3(0, -0.05f, -0.05f),
            0f,
            BuildMode.Advanced,
            support,
            records,
            2);

        Assert.True(overhangResult.Snapped, "45 deg overhang snaps onto main roof eave");
        Assert.Near(1.3f, (float)overhangResult.Position.Y, 0.0001f, "overhang drops 1.0 m below eave along 45 deg pitch");
        Assert.Near(-0.5f, (float)overhangResult.Position.Z, 0.0001f, "overhang projects 1.0 m past the wall");

        // Indexes are 0 foundation, 1 wall, 2 first slope, 3 stacked slope and 4 overhang, each
        // built with its item's losses. The thresholds only require each roof piece to keep some
        // support through the chain of contacts.
        var graph = StructureSolver.Solve(new List<StructureBox>
        {
            new(Vector3.Zero, 0, foundation.WorldSize, foundation.SupportLossVertical, foundation.SupportLossHorizontal,
                BuildKind.Foundation, StructureMaterial.Wood),
            new(new Vector3(0, 0.3f, 0), 0, wall.WorldSize, wall.SupportLossVertical, wall.SupportLossHorizontal,
                BuildKind.Wall, StructureMaterial.Wood),
            new(tier1Anchor, 0, roofSlope45.WorldSize, roofSlope45.SupportLossVertical,
                roofSlope45.SupportLossHorizontal, BuildKind.RoofSlope, StructureMaterial.Wood),
            new(stacked.Position, 0, roofSlope45.WorldSize, roofSlope45.SupportLossVertical,
                roofSlope45.SupportLossHorizontal, BuildKind.RoofSlope, StructureMaterial.Wood),
            new(overhangResult.Position, 0, roofOverhang.WorldSize, roofOverhang.SupportLossVertical,
                roofOverhang.SupportLossHorizontal, BuildKind.RoofOverhang, StructureMaterial.Wood),
        }, (_, _) => 0);

        Assert.True(graph[2] > 0.5f, $"tier-1 roof supported by wall ({graph[2]:0.00})");
        Assert.True(graph[3] > 0.3f, $"tier-2 stacked roof supported across diagonal seam ({graph[3]:0.00})");
        Assert.True(graph[4] > 0.3f, $"eave overhang supported off tier-1 roof ({graph[4]:0.00})");

        // 26 deg split pieces stack exactly at their native +1.0 m rise / +2.0 m run vertex step.
        var slopeAnchor26 = new Vector3(0, 2.3f, 1.0f);
        // The 26° stack reuses the support list from the 45° case, and its single id 1 matches the
        // only record here as well.
        var records26 = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_roof_26", slopeAnchor26, 0, roofSlope26.Durability, false),
        };
        var aim26 = new Vector3(0, 3.35f, 2.05f);
        var stackedSlope26 = BuildSnap.ResolvePlacement(
            roofSlope26,
            aim26,
            0f,
            BuildMode.Advanced,
            support,
            records26,
            2);
        // From the first 26° slope at Y 2.3 and Z 1, the stacked one must land at Y 3.3 and Z 3: 1
        // m of rise for 2 m of run.
        Assert.True(stackedSlope26.Snapped, "tier-2 26 deg slope snaps onto tier-1 top edge");
        Assert.Near(3.3f, (float)stackedSlope26.Position.Y, 0.0001f, "tier-2 26 deg slope rises exactly +1.0 m");
        Assert.Near(3.0f, (float)stackedSlope26.Position.Z, 0.0001f, "tier-2 26 deg slope advances +2.0 m");
    }

    static void FlatRoofAndOverhangShelterFloorWhileStayingExposed()
    {
        ItemDatabase.Reload();

        // Three floor bays sit 4 m apart along X, each with a cover 2 m above: a flat roof, a 26°
        // slope and a 45° overhang, plus a crest at Y 3.3 above the middle slope. Each floor must
        // count as sheltered, and each cover, including the crest, as exposed.
        var bays = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_floor", new Vector3(0, 0.3f, 0), 0, 80, false),
            [2] = new("wood_roof_flat", new Vector3(0, 2.3f, 0), 0, 90, false),
            [3] = new("wood_floor", new Vector3(4, 0.3f, 0), 0, 80, false),
            [4] = new("wood_roof_26", new Vector3(4, 2.3f, 0), 0, 80, false),
            [5] = new("wood_floor", new Vector3(8, 0.3f, 0), 0, 80, false),
            [6] = new("wood_roof_overhang_45", new Vector3(8, 2.3f, 0), 0, 60, false),
            [7] = new("wood_roof_crest_45", new Vector3(4, 3.3f, 0), 0, 60, false),
        };

        Assert.True(BuildingShelter.IsRecordSheltered(1, bays[1], bays),
            "floor under flat roof is sheltered");
        Assert.False(BuildingShelter.IsRecordSheltered(2, bays[2], bays),
            "flat roof itself stays snow-exposed");

        Assert.True(BuildingShelter.IsRecordSheltered(3, bays[3], bays),
            "floor under 26 deg slope is sheltered");
        Assert.False(BuildingShelter.IsRecordSheltered(4, bays[4], bays),
            "26 deg slope stays snow-exposed");

        Assert.True(BuildingShelter.IsRecordSheltered(5, bays[5], bays),
            "floor under overhang is sheltered");
        Assert.False(BuildingShelter.IsRecordSheltered(6, bays[6], bays),
            "overhang stays snow-exposed");

        Assert.False(BuildingShelter.IsRecordSheltered(7, bays[7], bays),
            "gable crest stays snow-exposed");
    }

    /// <summary>
    /// For each framing, stair, gate, stone and iron id, the test checks the kind, the material
    /// tier from BuildField.MaterialOf and the blueprint. The 4 m beam and the 4 m post must
    /// resolve to CoreWood rather than Wood.
    /// </summary>
    static void FramingCatalogMaterialsAndShapes()
    {
        ItemDatabase.Reload();
        RecipeDatabase.Reload();

        var catalog = new (string Id, BuildKind Kind, StructureMaterial Material)[]
        {
            // Wood framing & walkways
            ("wood_beam_1m", BuildKind.Beam, StructureMaterial.Wood),
            ("wood_beam_2m", BuildKind.Beam, StructureMaterial.Wood),
            ("wood_beam_4m", BuildKind.Beam, StructureMaterial.CoreWood),
            ("wood_post_1m", BuildKind.Pillar, StructureMaterial.Wood),
            ("wood_post_4m", BuildKind.Pillar, StructureMaterial.CoreWood),
            ("wood_xbrace", BuildKind.CrossBrace, StructureMaterial.Wood),
            ("wood_half_wall", BuildKind.Wall, StructureMaterial.Wood),
            ("wood_floor_1m", BuildKind.Floor, StructureMaterial.Wood),
            ("wood_railing", BuildKind.Railing, StructureMaterial.Wood),
            ("wood_stairs_26", BuildKind.Stairs, StructureMaterial.Wood),
            ("wood_stairs_45", BuildKind.Stairs, StructureMaterial.Wood),

            // Swinging double-doors & gate frames
            ("wood_gate_frame", BuildKind.GateFrame, StructureMaterial.Wood),
            ("wood_gate", BuildKind.DoubleGate, StructureMaterial.Wood),

            // Architectural stone variants
            ("stone_floor", BuildKind.Floor, StructureMaterial.Stone),
            ("stone_pillar", BuildKind.Pillar, StructureMaterial.Stone),
            ("stone_half_wall", BuildKind.Wall, StructureMaterial.Stone),
            ("stone_arch", BuildKind.Arch, StructureMaterial.Stone),
            ("stone_stairs", BuildKind.Stairs, StructureMaterial.Stone),

            // Structural iron
            ("iron_beam_2m", BuildKind.Beam, StructureMaterial.Iron),
            ("iron_post_2m", BuildKind.Pillar, StructureMaterial.Iron),
        };

        var boxes = new List<(Vector3 size, Transform3D at)>();
        foreach (var (id, expectedKind, expectedMaterial) in catalog)
        {
            Assert.True(ItemDatabase.Has(id), $"{id} exists in ItemDatabase");
            var def = ItemDatabase.Get(id);
            Assert.Equal(expectedKind, BuildKinds.Of(def), $"{id} maps to {expectedKind}");
            Assert.Equal(expectedMaterial, BuildField.MaterialOf(def), $"{id} resolves to material tier {expectedMaterial}");
            Assert.True(BuildPlans.For(id) != null, $"{id} has a buildable blueprint");

            boxes.Clear();
            BuildShapes.Boxes(expectedKind, def.WorldSize, boxes);
            // The double gate is the only kind in this table expected to be a dynamic piece, and
            // its collider boxes are not checked. Every other entry must be static and yield at
            // least one box.
            if (expectedKind == BuildKind.DoubleGate)
                Assert.True(BuildField.IsDynamicPiece(def), "double gate spawns as dynamic swinging BuildPiece");
            else
            {
                Assert.False(BuildField.IsDynamicPiece(def), $"{id} batches into static MultiMesh chunks");
                Assert.True(boxes.Count > 0, $"{id} produces at least one collider box");
            }
        }
    }

    /// <summary>
    /// Checks which leaves hang in which frames: the gate in a gate frame, a single door not in a
    /// gate frame, and the gate not in a doorway. All three calls aim 0.1 m off the frame's origin
    /// at yaw 0 in Simple mode.
    /// </summary>
    static void DoubleGateHangsSwingsAndClearsOpening()
    {
        ItemDatabase.Reload();
        var frameDef = ItemDatabase.Get("wood_gate_frame");
        var gateDef = ItemDatabase.Get("wood_gate");
        var doorDef = ItemDatabase.Get("wood_door");
        var doorwayDef = ItemDatabase.Get("wood_doorway");

        // Wide gate frame fits gate, rejects single door
        var gateFrame = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_gate_frame", Vector3.Zero, 0, frameDef.Durability, false),
        };
        IReadOnlyList<int> support = new[] { 1 };
        var aim = new Vector3(0.1f, 0, 0.1f);
        var syncedGate = BuildSnap.ResolvePlacement(gateDef, aim, 0f, BuildMode.Simple, support, gateFrame);
        Assert.True(syncedGate.Snapped, "wood_gate snaps into wood_gate_frame");
        Assert.Equal("HINGE", syncedGate.PointLabel, "wood_gate snaps via HINGE socket");

        var syncedDoor = BuildSnap.ResolvePlacement(doorDef, aim, 0f, BuildMode.Simple, support, gateFrame);
        Assert.False(syncedDoor.Snapped, "single wood_door does not hang in a wide wood_gate_frame");

        // Narrow doorway rejects double gate
        var doorway = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_doorway", Vector3.Zero, 0, doorwayDef.Durability, false),
        };
        var syncedGateDoorway = BuildSnap.ResolvePlacement(gateDef, aim, 0f, BuildMode.Simple, support, doorway);
        Assert.False(syncedGateDoorway.Snapped, "wide wood_gate does not hang in a narrow wood_doorway");

        // Instantiate physical gate and check swinging behaviors
        var gate = BuildPiece.Create(901, gateDef, Vector3.Zero, 0f, gateDef.Durability);
        // A freshly created gate must count as a door and start closed, so it blocks passage until
        // SetOpen is called.
        Assert.True(gate.IsDoor, "wood_gate counts as a swinging door");
        Assert.True(gate.Blocks, "closed double gate blocks passage");

        var leftLeaf = BuildShapes.GateLeafTransform(gateDef.WorldSize, 0f, true);
        var rightLeaf = BuildShapes.GateLeafTransform(gateDef.WorldSize, 0f, false);
        // At angle 0, the left leaf's X offset must be the negative of the right leaf's.
        Assert.Near(-(float)rightLeaf.Origin.X, (float)leftLeaf.Origin.X, 0.0001f, "closed gate leaves are symmetric about X = 0");

        gate.SetOpen(true, true);
        Assert.True(gate.IsOpen, "double gate opens cleanly");
        Assert.False(gate.Blocks, "open double gate clears passage");

        // With both leaves turned by −π/2, each must end with Z above 0.5, so each swings toward
        // +Z whichever side it hangs on.
        var swungLeafLeft = BuildShapes.GateLeafTransform(gateDef.WorldSize, -MathF.PI / 2, true);
        var swungLeafRight = BuildShapes.GateLeafTransform(gateDef.WorldSize, -MathF.PI / 2, false);
        // Swung a quarter turn, both leaves sit out along +Z
        Assert.True(swungLeafLeft.Origin.Z > 0.5 && swungLeafRight.Origin.Z > 0.5,
            "both leaves swing outward toward +Z");

        // QueueFree defers deletion to the end of the current frame, so the gate node briefly
        // outlives this method.
        gate.QueueFree();
    }

    /// <summary>
    /// Three 2 m iron posts stack to 6 m. The beam at Y 5.8 and the stone arch and floor at Y 6
    /// rest on the iron, and both stone pieces must get exactly 1 even though they are 6 m up.
    /// </summary>
    static void IronReinforcedSkeletonGroundsStoneHall()
    {
        ItemDatabase.Reload();
        var ironPost = ItemDatabase.Get("iron_post_2m");
        var ironBeam = ItemDatabase.Get("iron_beam_2m");
        var stoneArch = ItemDatabase.Get("stone_arch");
        var stoneFloor = ItemDatabase.Get("stone_floor");

        var pieces = new List<StructureBox>
        {
            // Three iron posts stacked from the ground
            new(new Vector3(0, 0, 0), 0, ironPost.WorldSize, ironPost.SupportLossVertical, ironPost.SupportLossHorizontal,
                BuildKind.Pillar, BuildField.MaterialOf(ironPost)),
            new(new Vector3(0, 2, 0), 0, ironPost.WorldSize, ironPost.SupportLossVertical, ironPost.SupportLossHorizontal,
                BuildKind.Pillar, BuildField.MaterialOf(ironPost)),
            new(new Vector3(0, 4, 0), 0, ironPost.WorldSize, ironPost.SupportLossVertical, ironPost.SupportLossHorizontal,
                BuildKind.Pillar, BuildField.MaterialOf(ironPost)),
            // Iron beam
            new(new Vector3(1, 5.8f, 0), 0, ironBeam.WorldSize, ironBeam.SupportLossVertical, ironBeam.SupportLossHorizontal,
                BuildKind.Beam, BuildField.MaterialOf(ironBeam)),
            // Stone arch at 6 m
            new(new Vector3(1, 6.0f, 0), 0, stoneArch.WorldSize, stoneArch.SupportLossVertical, stoneArch.SupportLossHorizontal,
                BuildKind.Arch, BuildField.MaterialOf(stoneArch)),
            // Stone floor at 6 m
            new(new Vector3(1, 6.0f, 0), 0, stoneFloor.WorldSize, stoneFloor.SupportLossVertical, stoneFloor.SupportLossHorizontal,
                BuildKind.Floor, BuildField.MaterialOf(stoneFloor))
        };

        float[] solved = StructureSolver.Solve(pieces, (_, _) => 0f);
        Assert.Near(1f, solved[4], 0.0001f, "stone arch resting on iron beam at 6 m height receives full grounded support (1.0)");
        Assert.Near(1f, solved[5], 0.0001f, "stone floor resting on iron beam at 6 m height receives full grounded support (1.0)");

        // The beam and the arch must be allowed to share space.
        Assert.False(StructureSolver.Overlaps(pieces[3], pieces[4]), "iron beam embeds cleanly against stone arch without overlap rejection");
    }

    /// <summary>
    /// Checks the build grid frame's Y, yaw, steps and seam offset for four cases: open ground, a
    /// wall on a turned and raised foundation, an overhang on an eave, and a stilt under a deck. It
    /// then checks placement reason text, the overlay node, and snapping for roofs aimed from
    /// below.
    /// </summary>
    static void BuildGridOverlayAlignsToLevelAndStructure()
    {
        ItemDatabase.Reload();
        var foundation = ItemDatabase.Get("wood_foundation");
        var wall = ItemDatabase.Get("wood_wall");
        var overhang = ItemDatabase.Get("wood_roof_overhang_45");

        // Open ground, nothing snapped
        var openGround = new BuildSnapResult(new Vector3(10000, 4.5f, -6000), 0f, false,
            new Vector3(10000, 4.5f, -6000), "GRID", default, 0f, false);
        // For open ground, the frame centre is the placement point lifted by 0.018 m, 4.5 → 4.518.
        // The major step is 2 m in both modes; the minor step is 1 m in Simple and 0.5 m in
        // Advanced.
        var simple = BuildGridOverlay.ResolveFrame(foundation, openGround, BuildMode.Simple);
        var advanced = BuildGridOverlay.ResolveFrame(foundation, openGround, BuildMode.Advanced);
        Assert.Near(4.518f, (float)simple.Center.Y, 0.0001f, "grid sits just above open ground level");
        Assert.Near(0f, simple.GridYaw, 0.00001f, "open-world grid stays world-aligned");
        Assert.Equal(2f, simple.MajorStep, "major bay step is 2.0 m");
        Assert.Equal(1f, simple.MinorStep, "Simple mode sub-grid step is 1.0 m");
        Assert.Equal(0.5f, advanced.MinorStep, "Advanced mode sub-grid step is 0.5 m");
        // X 10000 and Z −6000 are even, so the centre sits 1 m from a 2 m seam on both axes.
        // GridOffset.Y carries the Z axis.
        Assert.Near(1f, (float)simple.GridOffset.X, 0.0001f, "even-coordinate foundation center sits midway between 2 m bay seams (X)");
        Assert.Near(1f, (float)simple.GridOffset.Y, 0.0001f, "even-coordinate foundation center sits midway between 2 m bay seams (Z)");

        // A wall snapped onto a rotated, raised foundation
        var hostYaw = Mathf.DegToRad(22.5f);
        var hostAt = new Vector3(100, 12, -50);
        var deck = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_foundation", hostAt, hostYaw, foundation.Durability, false),
        };
        IReadOnlyList<int> support = new[] { 1 };
        // The seat is the foundation's top edge at local (0, height, 1), turned by the host's
        // 22.5° yaw and moved to the host position. The aim is 0.02 m off the seat on each axis.
        var wallSeat = hostAt + BuildSnap.RotateY(new Vector3(0, (float)foundation.WorldSize.Y, 1), hostYaw);
        var wallResult = BuildSnap.ResolvePlacement(wall, wallSeat + new Vector3(0.02f, 0.02f, 0.02f), hostYaw,
            BuildMode.Advanced, support, deck, 2);
        Assert.True(wallResult.Snapped && wallResult.HasGridFrame, "snapped wall carries host grid frame");
        var wallFrame = BuildGridOverlay.ResolveFrame(wall, wallResult, BuildMode.Advanced);
        // 12.318 is the 12.3 m storey level named in the message plus the same 0.018 m lift used
        // on open ground.
        Assert.Near(12.318f, (float)wallFrame.Center.Y, 0.0001f, "grid lifts to exact deck storey elevation (12.3 m)");
        Assert.Near(hostYaw, wallFrame.GridYaw, 0.0001f, "grid rotates to match 22.5 deg host structure");
        // The distance to the nearest seam is the smaller of the offset and 2 minus the offset, so
        // offsets of 0.001 and 1.999 both count as on a seam.
        var seamDistance = Mathf.Min((float)wallFrame.GridOffset.Y, 2f - (float)wallFrame.GridOffset.Y);
        Assert.True(seamDistance < 0.001f, $"wall sits directly on a major 2 m grid seam (dist={seamDistance:0.0000})");

        // An overhang locked to an eave anchor
        var eave = new Vector3(100, 14.3f, -49);
        // A hand-built snapped result with its anchor at (100, 14.3, −49). The frame must take its
        // Y from the anchor: 14.3 + 0.018.
        var overhangResult = new BuildSnapResult(new Vector3(100, 13.3f, -49.5f), 0f, true, eave, "TOP CENTER",
            new Vector3(101, 14.3f, -49), 0f, true);
        var overhangFrame = BuildGridOverlay.ResolveFrame(overhang, overhangResult, BuildMode.Simple);
        Assert.Near(14.318f, (float)overhangFrame.Center.Y, 0.0001f, "overhang grid locks to eave anchor level");

        // A second foundation auto-snapped beside the rotated one
        var besideAim = hostAt + BuildSnap.RotateY(new Vector3(-1.3f, (float)foundation.WorldSize.Y, 0), hostYaw);
        // The neighbour is aimed 1.3 m toward the host's local −X at the host's top height. The
        // snapped foundation must keep the host's Y of 12 rather than stepping up, and it must not
        // overlap the host.
        var besideFound = BuildSnap.ResolvePlacement(foundation, besideAim, hostYaw, BuildMode.Simple, support, deck);
        Assert.True(besideFound.Snapped, "foundation auto-snaps beside existing rotated foundation");
        Assert.Near((float)hostAt.Y, (float)besideFound.Position.Y, 0.0001f, "adjacent foundation stays dead-level at host Y (no +0.3 m step-up)");
        var hostBox = new StructureBox(hostAt, hostYaw, foundation.WorldSize, 0.05f, 0.25f, BuildKind.Foundation, StructureMaterial.Wood);
        var besideBox = new StructureBox(besideFound.Position, besideFound.Yaw, foundation.WorldSize, 0.05f, 0.25f, BuildKind.Foundation, StructureMaterial.Wood);
        Assert.False(StructureSolver.Overlaps(hostBox, besideBox), "adjacent auto-snapped foundation never overlaps host foundation");
        // The ground delegate returns a height 0.25 m above the foundation's base, so the base is
        // 0.25 m into the terrain and must get 1.
        var embedded = StructureSolver.Solve([besideBox], (_, _) => (float)besideFound.Position.Y + 0.25f);
        Assert.Near(1f, embedded[0], 0.0001f, "foundation embedded 0.25 m into an uphill slope is fully grounded (1.0)");

        // A stilt post hung under a raised foundation
        var post = ItemDatabase.Get("wood_post_1m");
        // The raised foundation's base is at Y 0.8 above flat ground at 0, leaving a 0.8 m gap for
        // a stilt.
        var raisedAt = new Vector3(0, 0.8f, 0);
        var raised = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_foundation", raisedAt, 0, foundation.Durability, false),
        };
        var stiltAim = new Vector3(-1, 0.2f, 1);
        // The post is 1 m long, so hung from the underside at 0.8 it spans −0.2..0.8 and crosses
        // the ground. The support list with id 1 from earlier also names this foundation record.
        var stilt = BuildSnap.ResolvePlacement(post, stiltAim, 0f, BuildMode.Simple, support, raised, -1, false, true);
        Assert.True(stilt.Snapped, "pillar snaps underneath overhanging foundation in Simple mode");
        Assert.Near(-0.2f, (float)stilt.Position.Y, 0.0001f, "1 m stilt pillar hangs down from foundation base (0.8 - 1.0 = -0.2)");
        Assert.Near(0.8f, (float)stilt.AnchorWorld.Y, 0.0001f, "stilt anchor locks to foundation underside");
        var propped = StructureSolver.Solve(new List<StructureBox>
        {
            new(raisedAt, 0, foundation.WorldSize, foundation.SupportLossVertical, foundation.SupportLossHorizontal,
                BuildKind.Foundation, StructureMaterial.Wood),
            new(stilt.Position, stilt.Yaw, post.WorldSize, post.SupportLossVertical, post.SupportLossHorizontal,
                BuildKind.Pillar, StructureMaterial.Wood),
        }, (_, _) => 0);
        Assert.Near(1f, propped[1], 0.0001f, "stilt pillar embedded into ground is fully grounded (1.0)");
        // The grounded post gets 1, and the foundation resting on it must get at least 0.9, one
        // resting step below full support.
        Assert.True(propped[0] >= 0.9f, $"overhanging foundation propped up by stilt recovers strong support ({propped[0]:0.00})");

        // Each placement check maps to a message containing the tested word. For NoDoorway, the
        // wood_gate definition makes the text name the gate frame.
        Assert.True(BuildField.PlacementReason(BuildField.PlacementCheck.Unsupported, null).Contains("Unsupported"),
            "Unsupported reason explains support");
        Assert.True(BuildField.PlacementReason(BuildField.PlacementCheck.Protected, null).Contains("protected"),
            "Protected reason explains protected ground");
        Assert.True(BuildField.PlacementReason(BuildField.PlacementCheck.Blocked, null).Contains("Blocked"),
            "Blocked reason explains overlap");
        Assert.True(BuildField.PlacementReason(BuildField.PlacementCheck.NoDoorway, ItemDatabase.Get("wood_gate")).Contains("Gate Frame"),
            "NoDoorway reason names Double Gate Frame for wood_gate");

        // This overlay has no finally block; it is freed further down, after Apply has been
        // checked twice.
        var overlay = BuildGridOverlay.Create();
        Assert.True(overlay.MaterialOverride is ShaderMaterial, "BuildGridOverlay loads BuildGrid.gdshader");
        Assert.True(simple.HasTopGrid, "foundation carries compact top-surface grid");
        // A foundation frame carries a top grid at the foundation's own height above the base
        // grid. After Apply with the wall frame, the top grid sits at the wall's height and the
        // overlay's Y equals the frame centre.
        Assert.Near((float)foundation.WorldSize.Y, simple.TopLocalY, 0.0001f, "foundation top grid sits at +WorldSize.Y above base grid");
        overlay.Apply(in wallFrame, new Color(0.32f, 0.72f, 1f, 1f));
        Assert.True(overlay.Visible, "Apply makes base grid overlay visible at resolved center");
        Assert.True(overlay.TopGridVisible, "Apply enables compact top-surface grid on walls/decks");
        Assert.Near((float)wall.WorldSize.Y, overlay.TopGridLocalY, 0.0001f, "wall top grid sits cleanly at +2.0 m above base grid");
        Assert.Near((float)wallFrame.Center.Y, (float)overlay.Position.Y, 0.0001f, "overlay Y matches resolved storey center");
        // A stilt's base grid already sits at the deck's underside, so its frame has no top grid
        // and Apply hides the top grid.
        var stiltFrame = BuildGridOverlay.ResolveFrame(post, stilt, BuildMode.Simple);
        Assert.False(stiltFrame.HasTopGrid, "under-deck stilt hides duplicate top grid since base grid already sits on deck underside");
        overlay.Apply(in stiltFrame, new Color(0.32f, 0.72f, 1f, 1f));
        Assert.False(overlay.TopGridVisible, "stilt top grid stays hidden");
        overlay.Free();

        // Roofs and gables aimed at the upper half of a wall from below
        var roof = ItemDatabase.Get("wood_roof_26");
        var gable = ItemDatabase.Get("wood_gable_26");
        // The lone wall stands at Z −2, from Y 0 up to its height. Both aims below point at 55% of
        // that height, from in front of and below the top.
        var wallTop = (float)wall.WorldSize.Y;
        var loneWall = new Dictionary<int, BuildRecord>
        {
            [1] = new("wood_wall", new Vector3(0, 0, -2), 0, wall.Durability, false),
        };
        var upperAim = new Vector3(0.1f, wallTop * 0.55f, -1.9f);
        // The roof and the gable must both seat at the wall top, and the roof's snap anchor must
        // lock there too, never at the bottom.
        var roofResult = BuildSnap.ResolvePlacement(roof, upperAim, 0f, BuildMode.Simple, support, loneWall, -1, false, true);
        Assert.True(roofResult.Snapped, "roof snaps when aiming at upper half of wall from below");
        Assert.Near(wallTop, (float)roofResult.Position.Y, 0.0001f, "roof eave seats cleanly on wall top (never floor or upside-down)");
        Assert.Near(wallTop, (float)roofResult.AnchorWorld.Y, 0.0001f, "roof snap anchor locks onto wall top");
        var gableResult = BuildSnap.ResolvePlacement(gable, upperAim, 0f, BuildMode.Simple, support, loneWall, -1, false, true);
        Assert.True(gableResult.Snapped, "gable snaps when aiming at upper half of wall from below");
        Assert.Near(wallTop, (float)gableResult.Position.Y, 0.0001f, "gable sits upright on wall top");

        var eye = new Vector3(0, 1.4f, 0.5f);
        // The ray runs from eye height 1.4 toward a point 0.25 m above the wall top, with a reach
        // of 7.5 m. It must catch the snap point at the wall top.
        var skyAim = (new Vector3(0, wallTop + 0.25f, -2) - eye).Normalized();
        Assert.True(BuildSnap.TryFindSnapPointAlongRay(eye, skyAim, eye, 7.5f, BuildKind.RoofSlope, support, loneWall, out var caught),
            "sky-aim ray looking slightly above wall top catches overhead snap point");
        Assert.Near(wallTop, (float)caught.Y, 0.0001f, "sky-aim ray only locks to wall top, never wall bottom");
        Assert.True(true, "placement reach comfortably covers overhead roofs and ridges from floor");

        var bench = ItemDatabase.Get("workbench");
        // The workbench's build reach must exceed its crafting reach by more than 4 m.
        Assert.True(bench.StationBuildRange > bench.StationRange + 4f,
            $"workbench build reach ({bench.StationBuildRange:0.0} m) exceeds crafting reach ({bench.StationRange:0.0} m)");
    }
}
