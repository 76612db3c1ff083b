using System;
using System.Diagnostics;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// <c>--roadcheck</c> lays out the settlement network and reports what it
/// found: the settlements, the roads, and the steepest grade and the worst
/// sideways lean, both measured against the finished heights. It also
/// reports the deepest cut and highest fill, and any road nodes at or below
/// sea level.
///
/// It also times the height lookup beside a road, with and without the
/// civil steps. It then checks that a second build of the same seed plans
/// the same network.
/// </summary>
public static class RoadChecks
{
    /// <summary>
    /// The match is on the exact element, so "--roadcheck=…" does not trigger it.
    /// </summary>
    public static bool TryRun(string[] args, int seed, out int exitCode)
    {
        exitCode = 0;
        if (!args.Contains("--roadcheck")) return false;
        exitCode = Check(seed);
        return true;
    }

    /// <summary>
    /// Returns 0 when no problem was found and 1 otherwise.
    /// </summary>
    private static int Check(int seed)
    {
        var preset = WorldPreset.Resolve(LaunchOptions.Preset);
        var field = new TerrainField(new WorldSeed(seed), preset, true);
        int problems = 0;

        // The timer runs until the final PASS line, so it covers the repeat build and the timing
        // loops too.
        var timer = Stopwatch.StartNew();
        SettlementNetwork civil = field.Civil;
        SettlementNetwork.BuildReport report = civil.Report;
        GD.Print($"[roadcheck] seed {seed}: built in {report.Milliseconds:0} ms "
            + $"({report.Expanded:N0} cells searched, {report.Candidates} candidate sites)");
        GD.Print($"[roadcheck] {report.Cities} cities, {report.Villages} villages; "
            + $"{report.TarmacRoads} tarmac roads ({report.TarmacMetres / 1000f:0.0} km), "
            + $"{report.GravelRoads} gravel roads ({report.GravelMetres / 1000f:0.0} km); "
            + $"{report.FailedLinks} link(s) found no way through, "
            + $"{report.Isolated} village(s) unconnected");
        foreach (string note in civil.Notes)
            GD.Print("[roadcheck]   note: " + note);

        // Settlements. Each one is printed with a --spawnat= argument so that
        // it can be visited in the game.
        GD.Print($"[roadcheck] {civil.Buildings.Count} buildings in {civil.Settlements.Count} settlements");
        foreach (Settlement s in civil.Settlements)
        {
            // tilt is the gradient magnitude of the plane. For example, (0.03, 0.04) prints as
            // 5.0%.
            float tilt = MathF.Sqrt(s.GradientX * s.GradientX + s.GradientZ * s.GradientZ);
            GD.Print($"[roadcheck]   {s.Kind,-7} {s.Name,-14} ({s.X,7:0}, {s.Z,7:0}) r {s.Radius,3:0} m, "
                + $"plane {s.PlaneY,5:0.0} m, tilt {tilt * 100f:0.0}%, {civil.BuildingsOf(s).Count,2} buildings, "
                + $"--spawnat={s.X:0},{s.Z:0}");
        }

        // Roads: grade, sideways lean, cut and fill, all measured against the
        // finished heights rather than the design.
        float steepest = 0, worstCross = 0, cut = 0, fill = 0;
        int belowSea = 0;
        (float X, float Z) steepSpot = default, crossSpot = default;
        foreach (Road road in civil.Roads)
        {
            RoadNode[] n = road.Nodes;
            float spanGrade = 0;
            for (int i = 0; i < n.Length; i++)
            {
                RoadNode node = n[i];
                float actual = field.Height(node.X, node.Z);
                float levelled = field.FeatureHeight(node.X, node.Z);
                // cut is how far the finished height lies below FeatureHeight, and fill how far
                // above. Both start at 0, so neither is ever reported as negative.
                cut = MathF.Max(cut, levelled - actual);
                fill = MathF.Max(fill, actual - levelled);
                // The threshold is 0.2 m, so nodes just above 0 also count as at sea level.
                if (actual < 0.2f) belowSea++;

                if (i + 1 < n.Length)
                {
                    RoadNode next = n[i + 1];
                    float dx = next.X - node.X, dz = next.Z - node.Z;
                    float run = MathF.Sqrt(dx * dx + dz * dz);
                    // A zero-length span is skipped for both grade and lean. The node's cut, fill
                    // and sea checks have already run.
                    if (run <= 0.01f) continue;

                    // Absolute rise over horizontal run, so up and down count alike. 0.2 means
                    // 20%.
                    float grade = MathF.Abs(field.Height(next.X, next.Z) - actual) / run;
                    spanGrade = MathF.Max(spanGrade, grade);
                    if (grade > steepest) { steepest = grade; steepSpot = (node.X, node.Z); }

                    // Side-to-side lean, measured across the road at the middle
                    // of each span. The first and last 40 m of the road are left out.
                    float nx = -dz / run * road.HalfWidth, nz = dx / run * road.HalfWidth;
                    float mx = (node.X + next.X) * 0.5f, mz = (node.Z + next.Z) * 0.5f;
                    float cross = MathF.Abs(field.Height(mx + nx, mz + nz) - field.Height(mx - nx, mz - nz))
                        / (road.HalfWidth * 2f);
                    // The test uses the span's starting node, so a road shorter than 80 m never
                    // counts toward the lean.
                    if (node.Along > 40f && node.Along < road.Length - 40f && cross > worstCross)
                    { worstCross = cross; crossSpot = (mx, mz); }
                }
            }

            GD.Print($"[roadcheck]   {road.Class,-6} #{road.Id,-3} {road.Length,6:0} m  from {Name(civil, road.From)} "
                + $"to {(road.To >= 0 ? Name(civil, road.To) : $"road #{road.JoinsRoad}")}, steepest {spanGrade * 100f:0.0}%, "
                + $"--spawnat={n[n.Length / 2].X:0},{n[n.Length / 2].Z:0}");
        }
        GD.Print($"[roadcheck] steepest finished grade {steepest * 100f:0.0}% "
            + $"at --spawnat={steepSpot.X:0},{steepSpot.Z:0}");
        GD.Print($"[roadcheck] worst side-to-side lean {worstCross * 100f:0.0}% "
            + $"at --spawnat={crossSpot.X:0},{crossSpot.Z:0}");
        GD.Print($"[roadcheck] deepest cut {cut:0.0} m, highest fill {fill:0.0} m");
        // With no roads, or no qualifying span, the spot stays (0, 0).
        Around(civil, steepSpot.X, steepSpot.Z);
        Around(civil, crossSpot.X, crossSpot.Z);

        if (steepest > 0.2f)
        {
            GD.PrintErr("[roadcheck] a road climbs steeper than 20% — the grade limit is not holding");
            problems++;
        }
        if (worstCross > 0.06f)
        {
            GD.PrintErr("[roadcheck] a road leans more than 6% across — the formation is not level");
            problems++;
        }

        if (belowSea > 0)
        {
            GD.PrintErr($"[roadcheck] {belowSea} road node(s) at or below sea level");
            problems++;
        }

        // Cost of the installed steps on a 97 m square around the middle of the
        // first road: FeatureHeight first, then Height.
        if (civil.Roads.Count > 0)
        {
            Road first = civil.Roads[0];
            RoadNode mid = first.Nodes[first.Nodes.Length / 2];
            float sink = 0;
            var costWatch = Stopwatch.StartNew();
            // Steps of 1 m over a 97 × 97 square, which is 9409 points, visited about 21 times.
            // sink is printed so that the results are used.
            for (int i = 0; i < 200000; i++)
                sink += field.FeatureHeight(mid.X + i % 97, mid.Z + i / 97 % 97);
            // Milliseconds · 1e6 / calls gives ns per call. For example, 20 ms comes to 100 ns.
            double probeNs = costWatch.Elapsed.TotalMilliseconds * 1e6 / 200000;
            costWatch.Restart();
            for (int i = 0; i < 200000; i++)
                sink += field.Height(mid.X + i % 97, mid.Z + i / 97 % 97);
            double withRoadNs = costWatch.Elapsed.TotalMilliseconds * 1e6 / 200000;
            GD.Print($"[roadcheck] height beside a road: {probeNs:0} ns before the civil steps, "
                + $"{withRoadNs:0} ns after (checksum {sink:0})");
        }

        // Determinism: the same seed must lay out the same network.
        var again = new TerrainField(new WorldSeed(seed), preset, true, false);
        // The comparison is by index, so the order of settlements and roads must match too.
        if (!Same(civil, again.Civil))
        {
            GD.PrintErr("[roadcheck] MISMATCH: a second build of the same seed planned a different network");
            problems++;
        }

        GD.Print(problems == 0 ? $"[roadcheck] PASS ({timer.Elapsed.TotalSeconds:0.0} s)" : $"[roadcheck] FAIL ({problems} problem(s))");
        return problems == 0 ? 0 : 1;
    }

    /// <summary>
    /// For every road that passes within 40 m of a point, this reports how far
    /// away the road is, the road's design height there, and how far along the
    /// road the point lies. With --roaddump it also lists that road's nodes
    /// within 60 m along it.
    /// </summary>
    private static void Around(SettlementNetwork civil, float x, float z)
    {
        foreach (Road road in civil.Roads)
        {
            float nearest = float.MaxValue, along = 0;
            for (int i = 0; i + 1 < road.Nodes.Length; i++)
            {
                float d = Road.Project(road.Nodes[i], road.Nodes[i + 1], x, z, out float t);
                // Project's result is compared with 1600 and printed through Sqrt, so it is a
                // squared distance: 1600 = 40². On a tie the earlier segment is kept.
                if (d >= nearest) continue;
                nearest = d;
                along = TerrainNoise.Lerp(road.Nodes[i].Along, road.Nodes[i + 1].Along, t);
            }
            // --roaddump is read from the engine's user arguments and prints nodes within 60 m
            // along, either side.
            if (nearest < 1600f && OS.GetCmdlineUserArgs().Contains("--roaddump"))
            {
                foreach (RoadNode n in road.Nodes)
                    if (MathF.Abs(n.Along - along) < 60f)
                        GD.Print($"[roadcheck]       node ({n.X:0.0}, {n.Z:0.0}) y {n.Y:0.00} along {n.Along:0.0}");
            }
            if (nearest < 1600f)
                GD.Print($"[roadcheck]     near ({x:0}, {z:0}): {road.Class} #{road.Id} {MathF.Sqrt(nearest):0.0} m away, "
                    + $"design {road.DesignAt(x, z):0.00} m, {along:0} of {road.Length:0} m");
        }
    }

    /// <summary>
    /// An id outside the list prints as "?".
    /// </summary>
    private static string Name(SettlementNetwork civil, int id)
        => id >= 0 && id < civil.Settlements.Count ? civil.Settlements[id].Name : "?";

    private static bool Same(SettlementNetwork a, SettlementNetwork b)
    {
        if (a.Settlements.Count != b.Settlements.Count || a.Roads.Count != b.Roads.Count) return false;
        for (int i = 0; i < a.Settlements.Count; i++)
        {
            Settlement p = a.Settlements[i], q = b.Settlements[i];
            // Exact float equality is the test, so the same seed must give identical values.
            if (p.X != q.X || p.Z != q.Z || p.PlaneY != q.PlaneY || p.Name != q.Name || p.Kind != q.Kind) return false;
        }
        for (int i = 0; i < a.Roads.Count; i++)
        {
            RoadNode[] p = a.Roads[i].Nodes, q = b.Roads[i].Nodes;
            if (p.Length != q.Length || a.Roads[i].Class != b.Roads[i].Class) return false;
            for (int j = 0; j < p.Length; j++)
                if (p[j] != q[j]) return false;
        }
        return true;
    }
}
