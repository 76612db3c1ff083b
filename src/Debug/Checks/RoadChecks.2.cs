using System;
using System.Linq;
using System.Text.Json;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// The --roadcheck run: what the civil step made of a world, and the proof that the whole of it is a
/// function of the seed.
///
/// It reports the network (every settlement, every road from its start to its end and how steep it is at its
/// worst), finds the worst grade it contains and the worst side-to-side tilt across a carriageway, measures the
/// height lookup on a road so the civil step's cost is a number and not a vibe, and rebuilds the network a
/// second time to make sure the two are the same one. The grade and the tilt are the things a driver and a body
/// actually feel, so they are the things the generator has to keep under control. Each finding ends in
/// --spawnat coordinates, so the place under complaint can be visited.
/// </summary>
public static class RoadChecks
{
    public static bool TryRun(string[] args, int seed, out int exitCode)
    {
        // Zero means nothing to report; the caller only reads it when this returns true, because
        // the run was asked for with --roadcheck.
        exitCode = 0;
        if (!args.Contains("--roadcheck"))
            return false;
        exitCode = Check(seed);
        return true;
    }

    /// <summary>
    /// Returns 1 when any of the grade, lean, sea-level or rebuild checks fails and 0 otherwise, so
    /// a script can gate on the exit code.
    /// </summary>
    private static int Check(int seed)
    {
        // Through the launch options, so a run with --preset checks the network in that preset.
        WorldPreset preset = WorldPreset.Resolve(LaunchOptions.Preset);
        var field = new TerrainField(new WorldSeed(seed), preset, plants: true, civil: true);
        int failures = 0;
        var timer = System.Diagnostics.Stopwatch.StartNew();

        SettlementNetwork civil = field.Civil;
        SettlementNetwork.BuildReport report = civil.Report;
        GD.Print($"[roadcheck] seed {seed}: built in {report.Milliseconds:0} ms " +
                 $"({report.Expanded:N0} cells searched, {report.Candidates} candidate sites)");
        GD.Print($"[roadcheck] {report.Cities} cities, {report.Villages} villages; " +
                 $"{report.TarmacRoads} tarmac roads ({report.TarmacMetres / 1000f:0.0} km), " +
                 $"{report.GravelRoads} gravel roads ({report.GravelMetres / 1000f:0.0} km); " +
                 $"{report.FailedLinks} link(s) found no way through, {report.Isolated} village(s) unconnected");
        foreach (string note in civil.Notes)
            GD.Print($"[roadcheck]   note: {note}");
        GD.Print($"[roadcheck] {civil.Buildings.Count} buildings in {civil.Settlements.Count} settlements");
        foreach (Settlement settlement in civil.Settlements)
        {
            // The plane's grade, so "the building sits flat" can be verified rather than asserted.
            float planeTilt = MathF.Sqrt(settlement.GradientX * settlement.GradientX + settlement.GradientZ * settlement.GradientZ);
            GD.Print($"[roadcheck]   {settlement.Kind,-7} {settlement.Name,-14} ({settlement.X,7:0}, {settlement.Z,7:0}) " +
                     $"r {settlement.Radius,3:0} m, plane {settlement.PlaneY,5:0.0} m, tilt {planeTilt * 100f:0.0}%, " +
                     $"{civil.BuildingsOf(settlement).Count,2} buildings, --spawnat={settlement.X:0},{settlement.Z:0}");
        }

        float steepest = 0f;
        float steepestX = 0f, steepestZ = 0f;
        float worstTilt = 0f;
        float worstTiltX = 0f, worstTiltZ = 0f;
        float deepestCut = 0f, highestFill = 0f;
        int belowSea = 0;
        foreach (Road road in civil.Roads)
        {
            RoadNode[] nodes = road.Nodes;
            float roadSteepest = 0f;
            for (int index = 0; index < nodes.Length; index++)
            {
                RoadNode node = nodes[index];
                // Height is the finished surface with the civil step applied and FeatureHeight is
                // the ground before it, so their difference is how far the road cut down or filled
                // up.
                float ground = field.Height(node.X, node.Z);
                float featureGround = field.FeatureHeight(node.X, node.Z);
                deepestCut = MathF.Max(deepestCut, featureGround - ground);
                highestFill = MathF.Max(highestFill, ground - featureGround);
                // Counted per node, so one low stretch can add several to the sea-level failure.
                if (ground < 0.2f)
                    belowSea++;
                // The last node has no successor; it still counts toward cut, fill and sea level
                // above, but forms no segment.
                if (index + 1 >= nodes.Length)
                    continue;
                RoadNode next = nodes[index + 1];
                float dx = next.X - node.X;
                float dz = next.Z - node.Z;
                float length = MathF.Sqrt(dx * dx + dz * dz);
                // Coincident nodes would divide by a near-zero run and report an enormous grade.
                if (length <= 0.01f)
                    continue;
                // Slope ALONG: rise over the run between two adjacent nodes.
                float alongGrade = MathF.Abs(field.Height(next.X, next.Z) - ground) / length;
                roadSteepest = MathF.Max(roadSteepest, alongGrade);
                if (alongGrade > steepest)
                {
                    steepest = alongGrade;
                    steepestX = node.X;
                    steepestZ = node.Z;
                }
                // Slope ACROSS: the height at the two edges of the carriageway, as a fraction of the width.
                float normalX = -dz / length * road.HalfWidth;
                float normalZ = dx / length * road.HalfWidth;
                float midX = (node.X + next.X) * 0.5f;
                float midZ = (node.Z + next.Z) * 0.5f;
                float cross = MathF.Abs(field.Height(midX + normalX, midZ + normalZ) - field.Height(midX - normalX, midZ - normalZ))
                              / (road.HalfWidth * 2f);
                // Only the middle section of the road, clear of the first and last 40 m.
                if (node.Along > 40f && node.Along < road.Length - 40f && cross > worstTilt)
                {
                    worstTilt = cross;
                    worstTiltX = midX;
                    worstTiltZ = midZ;
                }
            }
            // A negative To means the road ends on another road rather than at a settlement, so
            // that road's id is printed instead.
            GD.Print($"[roadcheck]   {road.Class,-6} #{road.Id,-3} {road.Length,6:0} m  from {Name(civil, road.From)} " +
                     $"to {(road.To >= 0 ? Name(civil, road.To) : $"road #{road.JoinsRoad}")}, steepest {roadSteepest * 100f:0.0}%, " +
                     $"--spawnat={nodes[nodes.Length / 2].X:0},{nodes[nodes.Length / 2].Z:0}");
        }
        GD.Print($"[roadcheck] steepest finished grade {steepest * 100f:0.0}% at --spawnat={steepestX:0},{steepestZ:0}");
        GD.Print($"[roadcheck] worst side-to-side lean {worstTilt * 100f:0.0}% at --spawnat={worstTiltX:0},{worstTiltZ:0}");
        GD.Print($"[roadcheck] deepest cut {deepestCut:0.0} m, highest fill {highestFill:0.0} m");
        // The roads near the two places the findings point at, and the stretch of each under them.
        Around(civil, steepestX, steepestZ);
        Around(civil, worstTiltX, worstTiltZ);

        // Limits are fractions of the run: 0.20 is 20% along the road and 0.06 is 6% across it.
        if (steepest > 0.20f)
        {
            GD.PrintErr($"[roadcheck] a road climbs steeper than 20% — the grade limit is not holding");
            failures++;
        }
        if (worstTilt > 0.06f)
        {
            GD.PrintErr($"[roadcheck] a road leans more than 6% across — the formation is not level");
            failures++;
        }
        if (belowSea > 0)
        {
            GD.PrintErr($"[roadcheck] {belowSea} road node(s) at or below sea level");
            failures++;
        }

        // The height lookup without and with the civil step, so its cost is a number rather than a vibe. The
        // surface is sampled around the middle of the first road.
        if (civil.Roads.Count > 0)
        {
            Road probeRoad = civil.Roads[0];
            // Samples form a 97 by 97 grid of one-metre steps from the middle node, so both loops
            // read the same points; 200000 samples wrap the grid about 21 times.
            RoadNode probeNode = probeRoad.Nodes[probeRoad.Nodes.Length / 2];
            const int probeSamples = 200000;
            float checksum = 0f;
            var probeTimer = System.Diagnostics.Stopwatch.StartNew();
            for (int sample = 0; sample < probeSamples; sample++)
                checksum += field.FeatureHeight(probeNode.X + sample % 97, probeNode.Z + (sample / 97) % 97);
            // Milliseconds times 1e6 over the sample count gives nanoseconds per lookup.
            double nsWithout = probeTimer.Elapsed.TotalMilliseconds * 1e6 / probeSamples;
            probeTimer.Restart();
            for (int sample = 0; sample < probeSamples; sample++)
                checksum += field.Height(probeNode.X + sample % 97, probeNode.Z + (sample / 97) % 97);
            double nsWith = probeTimer.Elapsed.TotalMilliseconds * 1e6 / probeSamples;
            GD.Print($"[roadcheck] height beside a road: {nsWithout:0} ns before the civil steps, {nsWith:0} ns after " +
                     $"(checksum {checksum:0})");
        }

        // The same seed rebuilt from nothing must be the same network, or "generated from the seed" is the
        // claim and the random generator's call order is the truth.
        var again = new TerrainField(new WorldSeed(seed), preset, plants: true, civil: false);
        if (!Same(civil, again.Civil))
        {
            GD.PrintErr($"[roadcheck] MISMATCH: a second build of the same seed planned a different network");
            failures++;
        }

        GD.Print(failures == 0 ? $"[roadcheck] PASS ({timer.Elapsed.TotalSeconds:0.0} s)" : $"[roadcheck] FAIL ({failures} problem(s))");
        return failures != 0 ? 1 : 0;
    }

    /// <summary>
    /// Every road within 40 m of a point and the place along it nearest the point — the missing piece behind a
    /// steepness or lean figure.
    /// </summary>
    private static void Around(SettlementNetwork civil, float x, float z)
    {
        foreach (Road road in civil.Roads)
        {
            float best = float.MaxValue;
            float bestAlong = 0f;
            for (int node = 0; node + 1 < road.Nodes.Length; node++)
            {
                // Project returns squared distance from the point to the segment, which is why the
                // 40 m radius is tested as 40 * 40; the parameter places the nearest point between
                // the two nodes.
                float projectedAlong = Road.Project(road.Nodes[node], road.Nodes[node + 1], x, z, out float parameter);
                if (projectedAlong < best)
                {
                    best = projectedAlong;
                    bestAlong = TerrainNoise.Lerp(road.Nodes[node].Along, road.Nodes[node + 1].Along, parameter);
                }
            }
            // --roaddump lists every node of this road within 60 m along of the nearest place.
            if (best < 40f * 40f && OS.GetCmdlineUserArgs().Contains("--roaddump"))
                foreach (RoadNode node in road.Nodes)
                    if (MathF.Abs(node.Along - bestAlong) < 60f)
                        GD.Print($"[roadcheck]       node ({node.X:0.0}, {node.Z:0.0}) y {node.Y:0.00} along {node.Along:0.0}");
            if (best < 40f * 40f)
                GD.Print($"[roadcheck]     near ({x:0}, {z:0}): {road.Class} #{road.Id} {MathF.Sqrt(best):0.0} m away, " +
                         $"design {road.DesignAt(x, z):0.00} m, {bestAlong:0} of {road.Length:0} m");
        }
    }

    /// <summary>
    /// The name of a settlement by index, or "?" when there is none.
    /// </summary>
    private static string Name(SettlementNetwork civil, int id)
        => id >= 0 && id < civil.Settlements.Count ? civil.Settlements[id].Name : "?";

    /// <summary>
    /// Two networks the same, settlement for settlement and node for node.
    /// </summary>
    private static bool Same(SettlementNetwork a, SettlementNetwork b)
    {
        // Compared by index, so the same content in a different order counts as a mismatch; float
        // fields must match exactly, not within a tolerance.
        if (a.Settlements.Count != b.Settlements.Count || a.Roads.Count != b.Roads.Count)
            return false;
        for (int index = 0; index < a.Settlements.Count; index++)
        {
            Settlement left = a.Settlements[index];
            Settlement right = b.Settlements[index];
            if (left.X != right.X || left.Z != right.Z || left.PlaneY != right.PlaneY || left.Name != right.Name || left.Kind != right.Kind)
                return false;
        }
        for (int index = 0; index < a.Roads.Count; index++)
        {
            RoadNode[] left = a.Roads[index].Nodes;
            RoadNode[] right = b.Roads[index].Nodes;
            if (left.Length != right.Length || a.Roads[index].Class != b.Roads[index].Class)
                return false;
            for (int node = 0; node < left.Length; node++)
            {
                // Whole-node comparison through the node type's own inequality operator.
                if (left[node] != right[node])
                    return false;
            }
        }
        return true;
    }
}
