/*
 * Checks building rules: box overlap for placement, how support spreads from a foundation, snap
 * sockets, claim access and the build batch codec round trip. The Wall and Foundation helpers make
 * boxes of fixed size, so only the position changes from case to case.
 */
using System.Collections.Generic;
using Godot;
using Xunit;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Claims;

namespace Zalteno.Tests;

public class BuildingTests
{
    private static StructureBox Wall(float x, float y) =>
        new(new Vector3(x, y, 0f), 0f, new Vector3(3f, 3f, 0.2f), 0.1f, 0.3f, BuildKind.Wall);

    private static StructureBox Foundation(float x) =>
        new(new Vector3(x, 0f, 0f), 0f, new Vector3(3f, 0.5f, 3f), 0.1f, 0.3f, BuildKind.Foundation);

    [Fact]
    public void PlacementAllowsAPieceBesideAndRefusesOneOverlapping()
    {
        StructureBox placed = Wall(0f, 0f);

        // The walls are 3 m wide; with centres 4 m apart they leave a 1 m gap, while 0.5 m apart
        // they share most of their width.
        Assert.False(StructureSolver.Overlaps(placed, Wall(4f, 0f)));
        Assert.True(StructureSolver.Overlaps(placed, Wall(0.5f, 0f)));
    }

    [Fact]
    public void APieceWithoutSupportCollapses()
    {
        var boxes = new List<StructureBox> { Foundation(0f), Wall(0f, 0.5f), Wall(40f, 10f) };

        // The ground function returns 0 everywhere. The grounded foundation gets full support, the
        // wall standing on it gets some, and the wall floating at (40, 10) gets none.
        float[] supports = StructureSolver.Solve(boxes, (_, _) => 0f);

        Assert.Equal(1f, supports[0]);
        Assert.True(supports[1] > 0f);
        Assert.Equal(0f, supports[2]);
    }

    [Fact]
    public void AnIronPieceDequeuedLaterStillGivesAWoodPieceFullSupport()
    {
        var iron = new StructureBox(new Vector3(0f, 1.5f, 0.45f), 0f, new Vector3(1f, 1f, 0.6f), 0.1f, 0.3f,
            BuildKind.Block, StructureMaterial.Iron);
        var boxes = new List<StructureBox> { Foundation(0f), Wall(0f, 0.5f), iron };

        float[] supports = StructureSolver.Solve(boxes, (_, _) => 0f);

        // The wall settles at 0.9 from the foundation before the iron beside it (0.6 from the
        // wall), yet iron holding wood passes it full support.
        Assert.Equal(1f, supports[1]);
    }

    [Fact]
    public void StepsFindNoSocketOnADeck()
    {
        var foundation = new ItemDefinition { Id = "wood_foundation", Tags = ["foundation"], WorldSize = new Vector3(3f, 0.5f, 3f) };
        var steps = new ItemDefinition { Id = "wood_steps", Tags = ["steps"], WorldSize = new Vector3(2f, 0.5f, 1f) };

        // Steps offered against a foundation get no sockets at all.
        Assert.Empty(BuildSnap.Sockets(Vector3.Zero, 0f, foundation, steps, BuildKind.Steps));
    }

    [Fact]
    public void AClaimRefusesAStrangerButAdmitsOwnerAndPermitted()
    {
        var claim = new ClaimRecord { OwnerId = "owner-1" };
        claim.Permitted.Add(new PermittedEntry(1, "friend-2", "Bjorn"));

        Assert.True(claim.Allows("owner-1"));
        Assert.True(claim.Allows("friend-2"));
        Assert.False(claim.Allows("stranger-3"));
        // An empty id is refused just like a stranger.
        Assert.False(claim.Allows(""));
    }

    [Fact]
    public void ABuildRecordIsWrittenAndReadBack()
    {
        var sent = new List<(int Sequence, BuildRecord Record)>
        {
            (7, new BuildRecord("wood_wall", new Vector3(1.5f, 2.25f, -3f), 0.5f, 80f, true, 0x0102)),
            (9, new BuildRecord("wood_floor", new Vector3(-4f, 0f, 12.5f), 3f, 40f, false)),
        };

        // Both records fit in one batch, and the sequence/record pairs must come back equal,
        // including the second record that was built without the last argument.
        List<byte[]> batches = BuildBatchCodec.Pack(sent);

        Assert.Single(batches);
        Assert.Equal(sent, BuildBatchCodec.Unpack(batches[0]));
    }
}
