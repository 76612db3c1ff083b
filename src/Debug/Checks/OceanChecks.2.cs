/*
 * Checks the ocean simulation with numbers instead of by eye: TryRun picks the CPU suite or the
 * GPU comparison from the command line, and each check reports through Expect, which prints PASS
 * or FAIL and counts failures in a static counter that each runner resets before it starts. The
 * CPU suite tests the FFT against a direct DFT, the spectrum's determinism and sea-state heights,
 * and prints a folding report. It then runs five checks on one shared sampler: interpolation,
 * velocity, crest shaping, the inverse solve and periodicity. Each of those rebuilds the sampler's
 * snapshot at its own time, so their order does not change their results. The exit code is 0 only
 * when no check failed.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug.Checks;

// What "the ocean works" means, as numbers rather than as looking at it.
//
//   These run on the CPU sampler, which is the reference the GPU grid is read back
// against and the one gameplay uses. `--oceancheck` is read from the engine and the
// user command line alike.
//
//   The one GPU-only assertion (GPU grid == CPU grid) is `--oceangpucheck`.
public static class OceanChecks
{
    /// <summary>
    /// Counts FAIL results since the last reset in RunCpu or RunGpu. It is static, so a second run
    /// in the same process relies on that reset.
    /// </summary>
    private static int _failures;

    public static bool TryRun(out int exitCode)
    {
        exitCode = 0;
        string[] args = OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).ToArray();
        // --oceancheck is tested first, so when both flags are given only the CPU suite runs.
        if (args.Contains("--oceancheck"))
        {
            exitCode = RunCpu();
            return true;
        }
        if (args.Contains("--oceangpucheck"))
        {
            exitCode = RunGpu();
            return true;
        }
        return false;
    }

    private static void Expect(bool ok, string what)
    {
        GD.Print($"[oceancheck] {(ok ? "PASS" : "FAIL")}  {what}");
        if (!ok) _failures++;
    }

    // ----------------------------------------------------------------------- CPU

    private static int RunCpu()
    {
        _failures = 0;

        // Sizes 16 and 256, where 256 is the grid size the interpolation and GPU checks assume.
        CheckFft(16);
        CheckFft(256);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var amp = OceanSpectrum.Build(10f, 0.30f);
        GD.Print($"[oceancheck] spectrum build {sw.Elapsed.TotalMilliseconds:0.0} ms (tables included)");
        sw.Restart();
        var again = OceanSpectrum.Build(10f, 0.30f);
        GD.Print($"[oceancheck] spectrum rebuild {sw.Elapsed.TotalMilliseconds:0.0} ms");
        // SequenceEqual compares every float exactly, so determinism here means bit-identical
        // tables, not merely close ones.
        Expect(amp.SequenceEqual(again), "spectrum is deterministic");

        foreach (float u in new[] { 2f, 8f, 16f, 28f }) CheckSeaState(u);

        // This shared sampler uses wind 14 with 0.30, the same arguments CheckInterpolation and
        // Fresh pass to OceanSpectrum.Build. If this spectrum changes and those do not, those
        // checks measure the mismatch instead of the sampler.
        var sampler = new OceanSampler { Choppiness = 0.9f };
        sampler.SetSpectrum(OceanSpectrum.Build(14f, 0.30f));
        // A first build outside the timed loop, so the average of the 20 builds leaves out
        // first-call cost.
        sampler.BuildNow(10.0);
        sw.Restart();
        var t0 = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
        // Twenty builds 16 ms apart. TotalProcessorTime sums all threads of the process, so core
        // time above wall time means the build spread its work over several cores.
        for (int k = 0; k < 20; k++) sampler.BuildNow(10.0 + k * 0.016);
        var t1 = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
        GD.Print($"[oceancheck] CPU snapshot {sw.Elapsed.TotalMilliseconds / 20:0.00} ms wall, " +
                 $"{(t1 - t0).TotalMilliseconds / 20:0.00} ms of core time");

        ReportFolding();
        CheckInterpolation(sampler);
        CheckVelocity(sampler);
        CheckCrests(sampler);
        CheckInverse(sampler);
        CheckPeriodic(sampler);

        GD.Print(_failures == 0 ? "[oceancheck] all passed" : $"[oceancheck] {_failures} FAILED");
        return _failures == 0 ? 0 : 1;
    }

    // The closed-form transform against a direct DFT.
    private static void CheckFft(int n)
    {
        // A fixed seed keeps the random input and the probed bins the same on every run.
        var rng = new System.Random(7);
        var re = new float[n * n];
        var im = new float[n * n];
        for (int i = 0; i < re.Length; i++)
        {
            re[i] = (float)(rng.NextDouble() * 2 - 1);
            im[i] = (float)(rng.NextDouble() * 2 - 1);
        }
        // Copies are kept because Inverse2D overwrites re and im in place, and the direct sum
        // needs the original input.
        var srcR = (float[])re.Clone();
        var srcI = (float[])im.Clone();
        new OceanFft(n).Inverse2D(re, im);

        double worst = 0;
        // Only 12 random bins are checked, because each direct bin costs n² terms. A full check at
        // 256 would take about 4.3e9 operations.
        for (int trial = 0; trial < 12; trial++)
        {
            int kx = rng.Next(n), kz = rng.Next(n);
            double sr = 0, si = 0;
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    // The exponent is positive and nothing divides by n², so the direct sum is the
                    // unnormalised inverse DFT that Inverse2D has to match.
                    double w = 2 * Math.PI * ((double)x * kx + (double)z * kz) / n;
                    double c = Math.Cos(w), s = Math.Sin(w);
                    sr += srcR[z * n + x] * c - srcI[z * n + x] * s;
                    si += srcR[z * n + x] * s + srcI[z * n + x] * c;
                }
            worst = Math.Max(worst,
                Math.Abs(sr - re[kz * n + kx]) + Math.Abs(si - im[kz * n + kx]));
        }
        // The tolerance grows with the number of terms summed: 0.0256 at 16×16 and about 6.55 at
        // 256×256.
        Expect(worst < 1e-4 * n * n, $"FFT {n}x{n} matches the direct DFT (worst error {worst:0.00e0})");
    }

    // A PM spectrum's significant wave height should land near its Hs target, for wind
    // on its own. This is what "the PM constant is wrong by a factor of two" looks like.
    private static void CheckSeaState(float wind)
    {
        var sampler = new OceanSampler { Choppiness = 0f };
        sampler.SetSpectrum(OceanSpectrum.Build(wind));
        double sum = 0, sumSq = 0;
        int count = 0;
        for (int t = 0; t < 6; t++)
        {
            // Six snapshots 37 s apart, each sampled on a 64×64 grid with 6.25 m spacing, which
            // covers a 400 m square.
            sampler.BuildNow(t * 37.0);
            for (int z = 0; z < 64; z++)
                for (int x = 0; x < 64; x++)
                {
                    sampler.Displace(new Vector2(x * 6.25f, z * 6.25f), t * 37.0, 1f, out var d, out _);
                    sum += d.Y;
                    sumSq += d.Y * d.Y;
                    count++;
                }
        }
        double mean = sum / count;
        // Hs is taken as four times the standard deviation of the surface height. The variance
        // comes from E[y²] minus the square of the mean.
        double hs = 4.0 * Math.Sqrt(sumSq / count - mean * mean);
        // The target is 0.21·U²/g, clamped to the range 0.12 to 4.2. At 8 m/s this gives
        // 0.21·64/9.81 ≈ 1.37 m. At 28 m/s the raw value of about 16.8 clamps to 4.2, and at 2 m/s
        // the raw 0.086 clamps to 0.12. A check passes within 12% of its target.
        double target = Math.Clamp(0.21 * wind * wind / 9.81f, 0.12, 4.2f);
        Expect(Math.Abs(hs / target - 1.0) < 0.12,
               $"wind {wind,4:0} m/s -> Hs {hs:0.00} m (target {target:0.00}, mean {mean:+0.000;-0.000})");
    }

    // What the folding does at this seed, measured rather than believed: sampled foldedness
    // per cascade, per sea state.
    private static void ReportFolding()
    {
        var thresholds = new[] { 0.5f, 0.6f, 0.7f, 0.8f, 0.9f };
        foreach (float wind in new[] { 5f, 8f, 10f, 14f, 20f, 28f })
        {
            var sampler = new OceanSampler { Choppiness = 0.9f };
            sampler.SetSpectrum(OceanSpectrum.Build(wind));
            sampler.BuildNow(25.0);
            // Cascade −1 is passed to Displace and printed as "all". The other values run over
            // each CPU cascade in turn.
            for (int cascade = -1; cascade < OceanSampler.CpuCascades; cascade++)
            {
                // A coarse sampling pitch and a finite-difference step per cascade; the
                // cascade 1 pair is finer than the others.
                float lo = cascade == 1 ? 0.61f : 3.7f;
                // hi is the forward-difference step used to estimate how the horizontal
                // displacement changes over distance. lo is the spacing between the 100×100 sample
                // points.
                float hi = cascade == 1 ? 0.03f : 0.1f;
                int count = 0;
                var below = new int[thresholds.Length];
                float worst = float.MaxValue;
                for (int z = 0; z < 100; z++)
                    for (int x = 0; x < 100; x++)
                    {
                        var p = new Vector2(x * lo, z * lo);
                        sampler.Displace(p, 25.0, 1f, cascade, out var d1, out _);
                        sampler.Displace(p + new Vector2(hi, 0f), 25.0, 1f, cascade, out var d2, out _);
                        sampler.Displace(p + new Vector2(0f, hi), 25.0, 1f, cascade, out var d3, out _);
                        // J is the Jacobian determinant of the horizontal map p → p + D, built
                        // from forward differences. Values below 1 mean the surface is compressed
                        // there, and values at or below 0 mean it has folded over itself.
                        float j = (1f + (d2.X - d1.X) / hi) * (1f + (d3.Z - d1.Z) / hi)
                                - (d3.X - d1.X) / hi * ((d3.X - d1.X) / hi);
                        worst = MathF.Min(worst, j);
                        for (int i = 0; i < thresholds.Length; i++)
                            if (j < thresholds[i]) below[i]++;
                        count++;
                    }
                string tag = cascade < 0 ? "all" : $"c{cascade}";
                GD.Print($"[oceancheck] wind {wind,4:0} {tag,3}: J min {worst:0.00}, below " +
                         string.Join(" ", thresholds.Select((t, i) =>
                             $"{t:0.0}:{100.0 * below[i] / count:0.0}%")));
            }
        }
    }

    // Interpolated CPU height against the closed-form wave sum.
    private static void CheckInterpolation(OceanSampler sampler)
    {
        // The snapshot is rebuilt at exactly t, so the sampler does not have to extrapolate before
        // being compared with the exact sum.
        sampler.BuildNow(17.0);
        var amp = OceanSpectrum.Build(14f, 0.30f);
        var omega = OceanSpectrum.Omegas;
        const int size = 256;
        const int half = size / 2;
        const float t = 17f;
        var rng = new System.Random(5);
        double err2 = 0, ref2 = 0, worst = 0;
        for (int point = 0; point < 40; point++)
        {
            var p = new Vector2((float)rng.NextDouble() * 900f, (float)rng.NextDouble() * 900f);
            double exact = 0;
            for (int c = 0; c < OceanSampler.CpuCascades; c++)
            {
                float dk = OceanSpectrum.DeltaK(c);
                for (int kz = 0; kz < size; kz++)
                    for (int kx = 0; kx < size; kx++)
                    {
                        // Cells run cascade-major, then kz, then kx, with four amplitude floats
                        // per cell. The same cell index selects that cell's entry in omega.
                        int cell = (c * size + kz) * size + kx;
                        int o = cell * 4;
                        if (amp[o] == 0f && amp[o + 1] == 0f && amp[o + 2] == 0f && amp[o + 3] == 0f) continue;
                        // Indices are centred so that half maps to zero wavenumber. For example,
                        // kx = 128 gives k1 = 0 and kx = 0 gives k1 = −128·dk.
                        float k1 = (kx - half) * dk, k2 = (kz - half) * dk;
                        // Each amplitude pair is rotated by ωt, the second pair in the opposite
                        // sense. The real part of each is then taken at phase k·p and added into
                        // the height.
                        double w = (double)omega[cell] * t;
                        double cw = Math.Cos(w), sw = Math.Sin(w);
                        double fx = amp[o] * cw - amp[o + 1] * sw;
                        double fz = amp[o] * sw + amp[o + 1] * cw;
                        double gx = amp[o + 2] * cw + amp[o + 3] * sw;
                        double gz = amp[o + 3] * cw - amp[o + 2] * sw;
                        double phi = k1 * p.X + k2 * p.Y;
                        exact += fx * Math.Cos(phi) - fz * Math.Sin(phi) + gx * Math.Cos(phi) - gz * Math.Sin(phi);
                    }
            }
            sampler.Displace(p, t, 1f, out var got, out _);
            err2 += (got.Y - exact) * (got.Y - exact);
            ref2 += exact * exact;
            worst = Math.Max(worst, Math.Abs(got.Y - exact));
        }
        // This is the relative RMS error over the 40 points. The 1e-12 floor keeps the division
        // finite if the reference heights are all zero.
        double rel = Math.Sqrt(err2 / Math.Max(ref2, 1e-12));
        Expect(rel < 0.02, $"interpolated CPU height matches the exact wave sum (rel {rel:0.0000}, worst {worst * 100:0.0} cm)");
    }

    // Gameplay buoyancy reads d(displacement)/dt at a value that is already a little stale.
    private static void CheckVelocity(OceanSampler sampler)
    {
        var pts = new Vector2[64];
        var rng = new System.Random(3);
        for (int i = 0; i < pts.Length; i++)
            pts[i] = new Vector2((float)rng.NextDouble() * 400f, (float)rng.NextDouble() * 400f);

        var disp0 = new Vector3[pts.Length];
        sampler.BuildNow(50.0);
        for (int i = 0; i < pts.Length; i++)
            sampler.Displace(pts[i], 50.0, 1f, out disp0[i], out _);
        // The second snapshot is 10 ms later, so the forward difference below approximates
        // d(displacement)/dt at 50.01 s.
        sampler.BuildNow(50.01);

        double err2 = 0, ref2 = 0;
        for (int i = 0; i < pts.Length; i++)
        {
            sampler.Displace(pts[i], 50.01, 1f, out var disp1, out var vel);
            var est = (disp1 - disp0[i]) / 0.01f;
            var d = est - vel;
            err2 += d.LengthSquared();
            ref2 += vel.LengthSquared();
        }
        double rel = Math.Sqrt(err2 / Math.Max(ref2, 1e-12));
        Expect(rel < 0.02, $"velocity field matches d(displacement)/dt (rel error {rel:0.0000})");

        // The gameplay strategy: a snapshot built at t, read 30 ms later, against a fresh one.
        sampler.BuildNow(50.0);
        double strategyErr = 0, strategyMax = 0;
        for (int i = 0; i < pts.Length; i++)
        {
            sampler.Displace(pts[i], 50.03, 1f, out var now, out _);
            strategyErr = Math.Max(strategyErr, (now - Fresh(sampler, pts[i], 50.03)).Length());
            strategyMax = Math.Max(strategyMax, Math.Abs(now.Y));
        }
        Expect(strategyErr < 0.01,
            $"30 ms extrapolation stays within {strategyErr * 1000:0.0} mm (peak height {strategyMax:0.00} m)");
    }

    /// <summary>
    /// Builds a separate sampler exactly at t. It copies Choppiness, and its spectrum arguments
    /// must match the shared sampler's, or the difference it reports is not only extrapolation
    /// error.
    /// </summary>
    private static Vector3 Fresh(OceanSampler sampler, Vector2 p, double t)
    {
        var s = new OceanSampler { Choppiness = sampler.Choppiness };
        s.SetSpectrum(OceanSpectrum.Build(14f, 0.30f));
        s.BuildNow(t);
        s.Displace(p, t, 1f, out var d, out _);
        return d;
    }

    // Correlation between the height field and the negated horizontal divergence - what
    // the slope test reports, and what the surface casts on itself.
    private static void CheckCrests(OceanSampler sampler)
    {
        sampler.BuildNow(20.0);
        double sij = 0, si2 = 0, sj2 = 0;
        for (int z = 0; z < 80; z++)
            for (int x = 0; x < 80; x++)
            {
                var p = new Vector2(x * 5f, z * 5f);
                sampler.Displace(p, 20.0, 1f, out var c, out _);
                sampler.Displace(p + new Vector2(0.5f, 0), 20.0, 1f, out var px, out _);
                sampler.Displace(p - new Vector2(0.5f, 0), 20.0, 1f, out var mx, out _);
                sampler.Displace(p + new Vector2(0, 0.5f), 20.0, 1f, out var pz, out _);
                sampler.Displace(p - new Vector2(0, 0.5f), 20.0, 1f, out var mz, out _);
                // The offsets are ±0.5 m, so the central differences span 1 m and dividing by 1
                // gives the derivatives directly. The sum is the horizontal divergence of the
                // displacement.
                float jac = ((px.X - mx.X) + (pz.Z - mz.Z)) / 1f;
                sij += c.Y * jac;
                si2 += c.Y * c.Y;
                sj2 += jac * jac;
            }
        // This is a correlation without mean removal. A value below −0.3 means that high points
        // tend to sit where the horizontal displacement converges.
        double corr = sij / Math.Sqrt(si2 * sj2 + 1e-12);
        Expect(corr < -0.30,
            $"crests are sharpened, troughs flattened (height/divergence correlation {corr:0.00})");
    }

    // The inverse query has to land where we believe it did, at a point that is not on a
    // grid vertex - buoyancy probes go wherever the crate happens to be.
    private static void CheckInverse(OceanSampler sampler)
    {
        sampler.BuildNow(30.0);
        var rng = new System.Random(11);
        double worst = 0;
        for (int i = 0; i < 200; i++)
        {
            var want = new Vector2((float)rng.NextDouble() * 1000f,
                                   (float)rng.NextDouble() * 1000f);
            sampler.Evaluate(want, 30.0, _ => 1f, out float height, out var normal, out _, true);
            // SolveSource returns the undisplaced point that should move onto want. Displacing it
            // again and adding the horizontal offset must land within 2 cm of want.
            var source = sampler.SolveSource(want, 30.0, _ => 1f);
            sampler.Displace(source, 30.0, 1f, out var d, out _);
            var landed = source + new Vector2(d.X, d.Z);
            worst = Math.Max(worst, (landed - want).Length());
            // A normal that is not pointing up, or a non-finite height from Evaluate, forces worst
            // to MaxValue so that the check fails.
            if (normal.Y <= 0f || !float.IsFinite(height)) worst = double.MaxValue;
        }
        Expect(worst < 2e-2, $"inverse solve lands on the queried XZ (worst residual {worst * 100:0.00} cm)");
    }

    // Every wave is a whole multiple of the base period, so the surface repeats exactly.
    private static void CheckPeriodic(OceanSampler sampler)
    {
        const float period = 400f;
        var p = new Vector2(123f, 77f);
        sampler.BuildNow(12.0);
        sampler.Displace(p, 12.0, 1f, out var a, out _);
        // Three periods later, at 1212 s against 12 s. A drift above 1 mm fails the check.
        sampler.BuildNow(12.0 + 3 * period);
        sampler.Displace(p, 12.0 + 3 * period, 1f, out var b, out _);
        float drift = (a - b).Length();
        Expect(drift < 1e-3f,
            $"surface repeats exactly after {period:0} s (drift {drift:0.0e0} m)");
    }

    // ----------------------------------------------------------------------- GPU

    // Godot's dispatcher runs on the rendering thread, which a --headless run never starts.
    // Run this one under the display driver.
    private static int RunGpu()
    {
        _failures = 0;
        // RenderingDevice support is checked before any GPU object is created, so a headless run
        // exits with code 1 and a message.
        if (!OceanCompute.Supported)
        {
            GD.PrintErr("[oceancheck] no RenderingDevice -- run with a window, not --headless.");
            return 1;
        }

        float[] amp = OceanSpectrum.Build(14f, 0.30f);
        var compute = new OceanCompute();
        compute.SetSpectrum(amp);
        // The spectrum is set before Initialize, and Ready is checked afterwards. Dispatch runs
        // only when initialisation has succeeded.
        compute.Initialize();
        if (!compute.Ready)
        {
            GD.PrintErr("[oceancheck] OceanCompute did not initialise (shader import? separate render thread?).");
            return 1;
        }

        // Time 42 matches the CPU snapshot built below with BuildNow(42.0), so both grids describe
        // the same moment.
        compute.Dispatch(42f, 0.016f, 0.9f, 0.35f);

        var sampler = new OceanSampler { Choppiness = 0.9f };
        sampler.SetSpectrum(amp);
        sampler.BuildNow(42.0);

        for (int c = 0; c < OceanSampler.CpuCascades; c++)
        {
            var grid = compute.ReadDisplacement(c);
            const int size = 256;
            // stride is the GPU cell count per CPU cell, the ratio of the CPU spacing to the GPU
            // spacing. If CpuSize(c) returned 64, stride would be 256 / 64 = 4.
            int stride = (int)MathF.Round(OceanSpectrum.Lengths[c] / OceanSampler.CpuSize(c) / (OceanSpectrum.Lengths[c] / size));
            double err = 0, refn = 0, worst = 0;
            // Steps stride·3 GPU texels at a time, which is every third CPU vertex. GPU texel (ix,
            // jz) is compared with CPU vertex (ix/stride, jz/stride).
            for (int jz = 0; jz < size; jz += stride * 3)
                for (int ix = 0; ix < size; ix += stride * 3)
                {
                    // Four floats per texel, of which only the first three, displacement x, y and
                    // z, are compared.
                    int o = (jz * size + ix) * 4;
                    var gpu = new Vector3(grid[o], grid[o + 1], grid[o + 2]);
                    var cpu = CpuCascade(sampler, c, ix / stride, jz / stride);
                    err += (gpu - cpu).LengthSquared();
                    refn += cpu.LengthSquared();
                    worst = Math.Max(worst, (gpu - cpu).Length());
                }
            double rel = Math.Sqrt(err / Math.Max(refn, 1e-12));
            Expect(rel < 0.01, $"GPU cascade {c} matches the CPU grid (rel {rel:0.0000}, worst {worst * 1000:0.0} mm)");
        }

        // The compute resources are released before the summary line and exit code are produced.
        compute.Dispose();
        GD.Print(_failures == 0 ? "[oceancheck] all passed" : $"[oceancheck] {_failures} FAILED");
        return _failures == 0 ? 0 : 1;
    }

    private static Vector3 CpuCascade(OceanSampler sampler, int cascade, int x, int y)
        => sampler.GridValue(cascade, x, y);
}
