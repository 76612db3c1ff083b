/*
 * Tests for the world generator, each building its own TerrainField from a WorldSeed and a small
 * archipelago preset and then checking what that field produces. They check that equal seeds give
 * equal terrain and that another seed differs, that planned roads link their settlements and stay
 * within grade and cross-slope limits, that airfield access roads stay on their own land, that no
 * river length is drawn twice, how two heights classify as biomes, and that the road cache
 * round-trips. Road plans are read through PlanRoads, which passes no airfields. The cache test
 * swaps a static directory and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;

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

    /// <summary>The plan's roads, read without siting the world's airfields, whose siting prints through the engine.</summary>
    static Road[] PlanRoads(SettlementNetwork civil) => civil.AccessRoads([], []);

    /// <summary>
    /// Sample points on both sides of the origin in X and Z, all well inside the 20000 radius used
    /// by SameSeedGivesSameWorld.
    /// </summary>
    static readonly (float X, float Z)[] Points = [(0f, 0f), (417f, -233f), (-1250f, 880f), (2600f, 1900f), (-3100f, -2700f)];

    [Fact]
    public void SameSeedGivesSameWorld()
    {
        // One preset serves all three fields, so the seed is the only thing that differs between
        // them.
        var preset = Preset(20000f);
        var a = new TerrainField(new WorldSeed(7), preset, civil: false);
        var b = new TerrainField(new WorldSeed(7), preset, civil: false);
        var other = new TerrainField(new WorldSeed(8), preset, civil: false);
        // The flag is OR'd over every point, so the test passes when at least one height differs
        // between seed 7 and seed 8. An equal height at some points is not a failure.
        bool differs = false;
        foreach (var (x, z) in Points)
        {
            Assert.Equal(a.Height(x, z), b.Height(x, z));
            // KindAt is compared twice, once by its return value and once by its out kind.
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
        // The report's counts must add up to the real lists, so every settlement is counted as
        // exactly a city or a village, and every road as exactly tarmac or gravel.
        Assert.Equal(civil.Settlements.Count, report.Cities + report.Villages);
        Assert.Equal(PlanRoads(civil).Length, report.TarmacRoads + report.GravelRoads);
        foreach (var road in PlanRoads(civil))
        {
            var from = civil.Settlements[road.From];
            var to = civil.Settlements[road.To];
            // Only Placement's bool result is checked: the road's first node must fall in its From
            // settlement and its last node in its To settlement.
            Assert.True(from.Placement(road.Nodes[0].X, road.Nodes[0].Z, out _), $"{road} starts in {from}");
            Assert.True(to.Placement(road.Nodes[^1].X, road.Nodes[^1].Z, out _), $"{road} ends in {to}");
            for (int i = 1; i < road.Nodes.Length; i++)
            {
                var (p, q) = (road.Nodes[i - 1], road.Nodes[i]);
                Assert.True(q.Along > p.Along, "stations rise along the road");
                // Consecutive nodes must be under 10 apart. Nodes at (0, 0) and (6, 8) are exactly
                // 10 apart and would fail.
                Assert.True(MathF.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Z - p.Z) * (q.Z - p.Z)) < 10f, "no gap in the road");
                // Only the earlier node of each pair is tested, so the height of the road's last
                // node is never checked here.
                Assert.True(p.Y >= 1.5f, "the road keeps above the sea");
            }
            // The road's core is graded to its design and protected from digging.
            var mid = road.Nodes[road.Nodes.Length / 2];
            Assert.True(civil.ProtectsRoad(mid.X, mid.Z));
            // At the midpoint, Apply is given a height 5 above the road and must return the road's
            // own height to 2 decimals.
            Assert.Equal(mid.Y, civil.Apply(mid.X, mid.Z, mid.Y + 5f), 2);
        }
        // A second plan of the same seed is the same network.
        var again = new TerrainField(new WorldSeed(11), Preset(6000f), civil: true, shareCivil: false).Civil;
        // Sequences are compared in order, so the second plan must list its settlements in the
        // same order, not merely the same set.
        Assert.Equal(civil.Settlements.Select(s => (s.X, s.Z, s.Name)), again.Settlements.Select(s => (s.X, s.Z, s.Name)));
        // Only the node count of each road is compared, not the node positions.
        Assert.Equal(PlanRoads(civil).Select(r => r.Nodes.Length), PlanRoads(again).Select(r => r.Nodes.Length));
    }

    [Fact]
    public void RoadsHoldTheGradeAndLevelLimits()
    {
        // Measured as RoadChecks measures them: the grade from node to node and the lean across the
        // carriageway mid-span, away from the ends, on the ground the roads are graded into.
        var field = new TerrainField(new WorldSeed(11), Preset(6000f), civil: true, shareCivil: false);
        foreach (var road in PlanRoads(field.Civil))
            for (int i = 0; i + 1 < road.Nodes.Length; i++)
            {
                var (a, b) = (road.Nodes[i], road.Nodes[i + 1]);
                float dx = b.X - a.X, dz = b.Z - a.Z, run = MathF.Sqrt(dx * dx + dz * dz);
                if (run <= 0.01f) continue;
                // Grade is height change over horizontal run on the pre-airfield ground. A 1.5
                // rise over a run of 10 gives 0.15, which passes the 0.2 limit.
                float grade = MathF.Abs(field.PreAirfieldHeight(b.X, b.Z) - field.PreAirfieldHeight(a.X, a.Z)) / run;
                Assert.True(grade <= 0.2f, $"{road}: {grade:P0} grade at node {i}");
                // (nx, nz) is the node-to-node direction turned a quarter turn and scaled to
                // HalfWidth, so mid plus n and mid minus n are the two edges of the carriageway.
                float nx = -dz / run * road.HalfWidth, nz = dx / run * road.HalfWidth, mx = (a.X + b.X) / 2f, mz = (a.Z + b.Z) / 2f;
                float lean = MathF.Abs(field.PreAirfieldHeight(mx + nx, mz + nz) - field.PreAirfieldHeight(mx - nx, mz - nz)) / (2f * road.HalfWidth);
                // A lean above 6% is tolerated only where the node's Along is within 40 of either
                // end of the road.
                Assert.True(lean <= 0.06f || a.Along <= 40f || a.Along >= road.Length - 40f, $"{road}: {lean:P0} lean at node {i}");
            }
    }

    [Fact]
    public void AnAirfieldsAccessRoadJoinsARoadOnItsOwnLand()
    {
        var field = new TerrainField(new WorldSeed(11), Preset(6000f), civil: true, shareCivil: false);
        var civil = field.Civil;
        // Built over the same base height and the same 6000 radius, this is used only to ask
        // whether two points lie on connected land.
        var land = new Landmasses(field.BaseHeight, 6000f);
        // Each site sits on the pre-airfield ground height at its x, z. Every other size number is
        // the same for both sites.
        AirfieldSite Site(int index, float x, float z, float yaw) =>
            new(index, $"F {index}", $"F {index} Test", new Vector3(x, field.PreAirfieldHeight(x, z), z), yaw, 800f, 28f, 1);
        // The first airfield's nearest road lies across the water; the second stands on an island
        // that only the homesteads planned for a road on every land mass settle.
        AirfieldSite[] sites = [Site(1, -4100f, -200f, 0f), Site(2, 2948f, 1869f, 2.5f)];
        var first = sites[0].AccessGate;
        // The nearest node is found by horizontal distance over every node of every planned road.
        var nearest = PlanRoads(civil).SelectMany(r => r.Nodes).MinBy(n => new Vector2(n.X - first.X, n.Z - first.Z).Length());
        // This is a precondition rather than the result under test: it makes sure the first site
        // really exercises the across-water case.
        Assert.False(land.Connected(first.X, first.Z, nearest.X, nearest.Z), "the nearest road lies across the water");

        var notes = new List<string>();
        // The returned array is indexed by JoinsRoad below, so the joined road must sit at that
        // position in it.
        var roads = civil.AccessRoads(sites, notes);
        foreach (var site in sites)
        {
            var gate = site.AccessGate;
            // Assert.Single requires exactly one access road per airfield index.
            var access = Assert.Single(roads, r => r.Airfield == site.Index);
            var (start, end) = (access.Nodes[0], access.Nodes[^1]);
            Assert.True(new Vector2(start.X - gate.X, start.Z - gate.Z).Length() < 1f, "it leaves from the apron gate");
            Assert.Equal(site.Centre.Y, start.Y, 2);
            // The end node must also lie within 1 of some node of the joined road.
            Assert.True(access.JoinsRoad >= 0 && access.JoinsRoad < access.Id, "it joins an earlier road");
            Assert.Contains(roads[access.JoinsRoad].Nodes, n => new Vector2(n.X - end.X, n.Z - end.Z).Length() < 1f);
            Assert.True(land.Connected(gate.X, gate.Z, end.X, end.Z), "on the airfield's own land");
        }
    }

    [Fact]
    public void EachLengthOfARiverIsWaterOnce()
    {
        // On seed 6 a river leaves the feature cell at (700, 515) and comes back into it: both
        // cells cut that stretch, yet each length must be drawn by one of them only.
        var field = new TerrainField(new WorldSeed(6), Preset(6000f), civil: false);
        var patches = new List<WaterPatch>();
        field.Features.CollectWaterNear(700f, 515f, 0f, patches);
        // Round patches are set aside; the test checks that each (Run, Index) pair appears only
        // once among the rest.
        var lengths = patches.Where(p => !p.IsRound).Select(p => (p.Run, p.Index)).ToList();
        Assert.NotEmpty(lengths);
        Assert.Equal(lengths.Count, lengths.Distinct().Count());
    }

    [Fact]
    public void PeaksAboveTheAlpineBandAreRockAndTheSnowLineBelowIsSnow()
    {
        // Only the height argument changes: 320 must classify as Rock and 210 as Snow. Jitter.None
        // keeps the outcome fixed.
        Assert.Equal(BiomeTable.Biome.Rock, BiomeTable.Classify(320f, 0f, 0.5f, 0f, BiomeTable.Jitter.None));
        Assert.Equal(BiomeTable.Biome.Snow, BiomeTable.Classify(210f, 0f, 0.5f, 0f, BiomeTable.Jitter.None));
    }

    [Fact]
    public void RoadCacheGivesBackWhatItSaved()
    {
        // A fresh, uniquely named temp directory keeps this run apart from any other cache
        // contents.
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "roadcache-" + Guid.NewGuid().ToString("N"));
        // RoadCache.Directory is static, so the old value is kept here and put back in finally for
        // the other tests.
        string before = RoadCache.Directory;
        RoadCache.Directory = dir;
        try
        {
            var road = new Road(0, RoadClass.Gravel, [new RoadNode(1, 2, 3, 0), new RoadNode(4, 6, 3.5f, 5)], 0, 1, -1);
            // The entry is saved under the key pair (5, 0xABCDu). Loading with 6 instead must
            // return null, which shows the first value is part of the key.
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
            // The directory is deleted recursively, and only if the save actually created it.
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
        }
    }
}
