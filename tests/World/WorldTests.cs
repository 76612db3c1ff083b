using System;
using System.Linq;
using Xunit;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Tests;

/// <summary>The world generator's jobs: a seed is a world, and its roads join its settlements.</summary>
public class WorldTests
{
    /// <summary>The built-in land: the archipelago preset's own elevation curve, on a small world.</summary>
    static WorldPreset Preset(float radius) => new()
    {
        Id = "archipelago",
        WorldRadius = radius,
        Land = new LandArchetype
        {
            Elevation = new Spline(
            [
                (-1f, -150f), (-0.55f, -90f), (-0.25f, -34f), (-0.08f, -9f), (0f, 0f),
                (0.06f, 3.5f), (0.28f, 22f), (0.6f, 52f), (1f, 86f),
            ]),
        },
    };

    static readonly (float X, float Z)[] Points = [(0f, 0f), (417f, -233f), (-1250f, 880f), (2600f, 1900f), (-3100f, -2700f)];

    [Fact]
    public void SameSeedGivesSameWorld()
    {
        var preset = Preset(20000f);
        var a = new TerrainField(new WorldSeed(7), preset, civil: false);
        var b = new TerrainField(new WorldSeed(7), preset, civil: false);
        var other = new TerrainField(new WorldSeed(8), preset, civil: false);
        bool differs = false;
        foreach (var (x, z) in Points)
        {
            Assert.Equal(a.Height(x, z), b.Height(x, z));
            Assert.Equal(a.Regions.KindAt(x, z, out var kind, out _), b.Regions.KindAt(x, z, out var again, out _));
            Assert.Equal(kind, again);
            differs |= a.Height(x, z) != other.Height(x, z);
        }
        Assert.True(differs, "another seed is another world");
    }

    [Fact]
    public void RoadsJoinTheSettlementsTheyName()
    {
        var field = new TerrainField(new WorldSeed(11), Preset(6000f), civil: true, shareCivil: false);
        var civil = field.Civil;
        var report = civil.Report;
        Assert.Equal(civil.Settlements.Count, report.Cities + report.Villages);
        Assert.Equal(civil.Roads.Count, report.TarmacRoads + report.GravelRoads);
        foreach (var road in civil.Roads)
        {
            var from = civil.Settlements[road.From];
            var to = civil.Settlements[road.To];
            Assert.True(from.Placement(road.Nodes[0].X, road.Nodes[0].Z, out _), $"{road} starts in {from}");
            Assert.True(to.Placement(road.Nodes[^1].X, road.Nodes[^1].Z, out _), $"{road} ends in {to}");
            for (int i = 1; i < road.Nodes.Length; i++)
            {
                var (p, q) = (road.Nodes[i - 1], road.Nodes[i]);
                Assert.True(q.Along > p.Along, "stations rise along the road");
                Assert.True(MathF.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Z - p.Z) * (q.Z - p.Z)) < 10f, "no gap in the road");
                Assert.True(p.Y >= 1.5f, "the road keeps above the sea");
            }
            // The road's core is graded to its design and protected from digging.
            var mid = road.Nodes[road.Nodes.Length / 2];
            Assert.True(civil.ProtectsRoad(mid.X, mid.Z));
            Assert.Equal(mid.Y, civil.Apply(mid.X, mid.Z, mid.Y + 5f), 2);
        }
        // A second plan of the same seed is the same network.
        var again = new TerrainField(new WorldSeed(11), Preset(6000f), civil: true, shareCivil: false).Civil;
        Assert.Equal(civil.Settlements.Select(s => (s.X, s.Z, s.Name)), again.Settlements.Select(s => (s.X, s.Z, s.Name)));
        Assert.Equal(civil.Roads.Select(r => r.Nodes.Length), again.Roads.Select(r => r.Nodes.Length));
    }

    [Fact]
    public void RoadCacheGivesBackWhatItSaved()
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "roadcache-" + Guid.NewGuid().ToString("N"));
        string before = RoadCache.Directory;
        RoadCache.Directory = dir;
        try
        {
            var road = new Road(0, RoadClass.Gravel, [new RoadNode(1, 2, 3, 0), new RoadNode(4, 6, 3.5f, 5)], 0, 1, -1);
            RoadCache.Save(5, 0xABCDu, new RoadCache.Entry([road], 1, 2, 99, ["no way through"]));
            var back = RoadCache.TryLoad(5, 0xABCDu);
            Assert.NotNull(back);
            Assert.Equal(road.Nodes, back.Roads[0].Nodes);
            Assert.Equal((RoadClass.Gravel, 0, 1, -1), (back.Roads[0].Class, back.Roads[0].From, back.Roads[0].To, back.Roads[0].JoinsRoad));
            Assert.Equal((1, 2, 99L, "no way through"), (back.Failed, back.Isolated, back.Expanded, back.Notes[0]));
            Assert.Null(RoadCache.TryLoad(6, 0xABCDu));
        }
        finally
        {
            RoadCache.Directory = before;
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
        }
    }
}
