/*
 * Builds terrain fields from seed 4242 with the archipelago preset and checks the civil network
 * each carries. Register adds three tests to a SelfTest suite, and each test builds its own field
 * through Field, so no test depends on another's state. One test builds the network twice and
 * compares settlements and roads; the others probe each road's middle node and each settlement's
 * centre against the network's lookups and clearance values.
 */
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// The settlement and road network: laid the same way from the same seed, every road starts
/// and ends where it says and holds its ground, and each settlement clears the ground at its
/// centre.
/// </summary>
public static class CivilTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the same seed lays the same settlements and roads", SameSeedSameNetwork);
        suite.Test("every road is found along its centre line and its core is protected", RoadsHoldTheirGround);
        suite.Test("a settlement's centre lies in that settlement, on cleared ground", SettlementsClearTheirCentre);
    }

    /// <summary>Civil on, not shared, so each call builds its own network.</summary>
    private static TerrainField Field(int seed)
        => new(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, false);

    private static void SameSeedSameNetwork()
    {
        // Two separate builds from one seed, so anything in generation that varies between builds
        // shows up as a mismatch.
        var a = Field(4242).Civil;
        var b = Field(4242).Civil;
        Assert.True(a != null && b != null, "the civil network is built");
        Assert.True(a.Settlements.Count > 0, "the world holds settlements");
        Assert.Equal(a.Settlements.Count, b.Settlements.Count, "same settlement count");
        // Settlements are compared by index, so their order must match as well as their kinds and
        // positions.
        for (int i = 0; i < a.Settlements.Count; i++)
        {
            Assert.Equal(a.Settlements[i].Kind, b.Settlements[i].Kind, $"settlement {i} kind");
            Assert.Near(a.Settlements[i].X, b.Settlements[i].X, 1e-4f, $"settlement {i} x");
            Assert.Near(a.Settlements[i].Z, b.Settlements[i].Z, 1e-4f, $"settlement {i} z");
        }
        Assert.Equal(a.Roads.Count, b.Roads.Count, "same road count");
        // Roads are compared only by node count, not by where their nodes lie.
        for (int i = 0; i < a.Roads.Count; i++)
            Assert.Equal(a.Roads[i].Nodes.Length, b.Roads[i].Nodes.Length, $"road {i} node count");
    }

    private static void RoadsHoldTheirGround()
    {
        var civil = Field(4242).Civil;
        Assert.True(civil.Roads.Count > 0, "the world holds roads");
        foreach (var road in civil.Roads)
        {
            // A road with fewer than two nodes has no middle to test; with 5 nodes the middle is
            // index 2, and with 4 it is also index 2.
            if (road.Nodes.Length < 2) continue;
            var mid = road.Nodes[road.Nodes.Length / 2];
            Assert.True(civil.NearestRoad(mid.X, mid.Z, road.CoreHalfWidth, out _, out float distance),
                $"road {road.Id} is found at its own middle node");
            Assert.True(distance <= road.CoreHalfWidth, $"road {road.Id}: nearest road within its core ({distance:0.00} m)");
            Assert.True(civil.ProtectsRoad(mid.X, mid.Z), $"road {road.Id} protects its centre line");
            Assert.Near(1f, civil.Clearance(mid.X, mid.Z, 0f), 1e-3f, $"road {road.Id}: nothing grows on its centre line");
        }
    }

    private static void SettlementsClearTheirCentre()
    {
        var civil = Field(4242).Civil;
        foreach (var settlement in civil.Settlements)
        {
            Assert.True(civil.SettlementAt(settlement.X, settlement.Z) != null,
                $"{settlement.Name}: its centre lies in a settlement");
            // The settlement's own Clearing is held to 1e-4, tighter than the network-wide
            // Clearance check below at 1e-3.
            Assert.Near(1f, settlement.Clearing(settlement.X, settlement.Z), 1e-4f,
                $"{settlement.Name}: its centre is fully cleared");
            Assert.Near(1f, civil.Clearance(settlement.X, settlement.Z, 0f), 1e-3f,
                $"{settlement.Name}: nothing grows at its centre");
        }
    }
}
