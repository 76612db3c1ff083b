/*
 * Self-checks for the ocean wave model, chosen by --oceancheck (CPU only) or --oceangpucheck (GPU
 * compute against CPU). Every verdict goes through Expect, which prints PASS/FAIL and increments
 * the shared static _failures. RunCpu and RunGpu reset that counter first and turn it into the
 * exit code. The CPU run times spectrum and snapshot builds, then passes one sampler through the
 * interpolation, velocity, crest, inverse and periodicity checks. Each of those calls BuildNow at
 * its own time before sampling, so none depends on the snapshot left by the previous one.
 */
using Godot;
using System;
using System.Diagnostics;
using System.Linq;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Ocean wave checks: the FFT equals the direct transform, the sea state, interpolation,
/// velocity, crests, inverse mapping and periodicity hold, and the GPU synthesis produces
/// the same surface as the CPU.
///
///   --oceancheck       CPU only; works headless.
///   --oceangpucheck    GPU synthesis against the CPU grid; needs a window and a device.
/// </summary>
public static class OceanChecks
{
    /// <summary>
    /// Counts failed Expect calls within the current run; RunCpu and RunGpu reset it to zero.
    /// </summary>
    private static int _failures;

    public static bool TryRun(out int exitCode)
    {
        exitCode = 0;
        // Both the engine argument list and the user argument list are searched, so either
        // placement of the flag works. If both flags are present, --oceancheck runs and
        // --oceangpucheck is ignored.
        string[] all = [.. OS.GetCmdlineArgs(), .. OS.GetCmdlineUserArgs()];
        if (all.Contains("--oceancheck"))
        {
            exitCode = RunCpu();
            return true;
        }
        if (all.Contains("--oceangpucheck"))
        {
            exitCode = RunGpu();
            return true;
        }
        return false;
    }

    private static void Expect(bool ok, string what)
    {
        GD.Print($"[oceancheck] {(ok ? "PASS" : "FAIL")}  {what}");
        if (!ok)
        {
            _failures++;
        }
    }

    private static int RunCpu()
    {
        _failures = 0;
        CheckFft(16);
        CheckFft(256);
        // The first build is labelled as including table setup, so a second build is timed
        // separately. The two results are then compared element by element to confirm the spectrum
        // is deterministic.
        Stopwatch clock = Stopwatch.StartNew();
        float[] spectrum = OceanSpectrum.Build(10f, 0.3f);
        GD.Print($"[oceancheck] spectrum build {clock.Elapsed.TotalMilliseconds:0.0} ms (tables included)");
        clock.Restart();
        float[] rebuilt = OceanSpectrum.Build(10f, 0.3f);
        GD.Print($"[oceancheck] spectrum rebuild {clock.Elapsed.TotalMilliseconds:0.0} ms");
        Expect(spectrum.SequenceEqual(rebuilt), "spectrum is deterministic");
        foreach (float wind in new[] { 2f, 8f, 16f, 28f })
        {
            CheckSeaState(wind);
        }
        OceanSampler sampler = new() { Choppiness = 0.9f };
        sampler.SetSpectrum(OceanSpectrum.Build(14f, 0.3f));
        // A warm-up build before the 20 timed builds, which step 16 ms apart. Process CPU time
        // sums all threads, so it can exceed wall time when a build runs on several cores.
        sampler.BuildNow(10.0);
        clock.Restart();
        TimeSpan cpu0 = Process.GetCurrentProcess().TotalProcessorTime;
        for (int i = 0; i < 20; i++)
        {
            sampler.BuildNow(10.0 + i * 0.016);
        }
        TimeSpan cpu1 = Process.GetCurrentProcess().TotalProcessorTime;
        GD.Print($"[oceancheck] CPU snapshot {clock.Elapsed.TotalMilliseconds / 20.0:0.00} ms wall, {(cpu1 - cpu0).TotalMilliseconds / 20.0:0.00} ms of core time");
        ReportFolding();
        CheckInterpolation(sampler);
        CheckVelocity(sampler);
        CheckCrests(sampler);
        CheckInverse(sampler);
        CheckPeriodic(sampler);
        GD.Print(_failures == 0 ? "[oceancheck] all passed" : $"[oceancheck] {_failures} FAILED");
        return _failures == 0 ? 0 : 1;
    }

    /// <summary>CPU FFT against an independent direct DFT of a random complex grid.</summary>
    private static void CheckFft(int n)
    {
        // The fixed seed keeps both the random grid and the sampled output positions repeatable.
        System.Random rng = new(7);
        float[] re = new float[n * n];
        float[] im = new float[n * n];
        for (int i = 0; i < re.Length; i++)
        {
            re[i] = (float)(rng.NextDouble() * 2.0 - 1.0);
            im[i] = (float)(rng.NextDouble() * 2.0 - 1.0);
        }
        float[] ore = (float[])re.Clone();
        float[] oim = (float[])im.Clone();
        new OceanFft(n).Inverse2D(re, im);
        double worst = 0;
        // Only 12 random outputs are checked because each direct sum costs n² terms, 65536 at n =
        // 256. The positive exponent and the lack of 1/N scaling define the transform Inverse2D is
        // expected to compute.
        for (int sample = 0; sample < 12; sample++)
        {
            int k = rng.Next(n);
            int j = rng.Next(n);
            double dr = 0, di = 0;
            for (int v = 0; v < n; v++)
            {
                for (int u = 0; u < n; u++)
                {
                    double angle = 2.0 * Math.PI * ((double)u * k + (double)v * j) / n;
                    double c = Math.Cos(angle);
                    double s = Math.Sin(angle);
                    dr += ore[v * n + u] * c - oim[v * n + u] * s;
                    di += ore[v * n + u] * s + oim[v * n + u] * c;
                }
            }
            worst = Math.Max(worst, Math.Abs(dr - re[j * n + k]) + Math.Abs(di - im[j * n + k]));
        }
        // The tolerance grows with n²: 0.0256 at n = 16 and about 6.55 at n = 256, matching the
        // growth of unnormalised sums.
        Expect(worst < 1e-4 * n * n, $"FFT {n}x{n} matches the direct DFT (worst error {worst:0.00e0})");
    }

    /// <summary>Significant wave height against the empirical relation Hs = 0.21 U^2 / g,
    /// with choppiness off.</summary>
    private static void CheckSeaState(float wind)
    {
        // Choppiness 0 removes horizontal displacement, so only heights feed the statistics.
        OceanSampler sampler = new() { Choppiness = 0f };
        sampler.SetSpectrum(OceanSpectrum.Build(wind, 0f));
        double sum = 0;
        double sumSq = 0;
        int count = 0;
        for (int t = 0; t < 6; t++)
        {
            // Six snapshots 37 s apart on a 64×64 grid with 6.25 m spacing (a 400 m square) give
            // 24576 height samples.
            sampler.BuildNow(t * 37.0);
            for (int j = 0; j < 64; j++)
            {
                for (int i = 0; i < 64; i++)
                {
                    sampler.Displace(new Vector2(i * 6.25f, j * 6.25f), t * 37.0, 1f, out Vector3 displacement, out _);
                    sum += displacement.Y;
                    sumSq += displacement.Y * displacement.Y;
                    count++;
                }
            }
        }
        double mean = sum / count;
        // Significant wave height is four times the standard deviation of the surface height.
        double hs = 4.0 * Math.Sqrt(sumSq / count - mean * mean);
        // Worked targets: 8 m/s gives 0.21·64/9.81 ≈ 1.37 m. 28 m/s gives about 16.8 m, clamped to
        // 4.2. 2 m/s gives about 0.086 m, raised to 0.12. The measured Hs must be within ±12% of
        // the target.
        double target = Math.Clamp(0.21 * wind * wind / 9.81f, 0.12, 4.2f);
        Expect(Math.Abs(hs / target - 1.0) < 0.12, $"wind {wind,4:0} m/s -> Hs {hs:0.00} m (target {target:0.00}, mean {mean:+0.000;-0.000})");
    }

    /// <summary>Fraction of grid points whose horizontal mapping has (nearly) folded over,
    /// per Jacobian threshold, at a few wind speeds.</summary>
    private static void ReportFolding()
    {
        float[] thresholds = [0.5f, 0.6f, 0.7f, 0.8f, 0.9f];
        foreach (float wind in new[] { 5f, 8f, 10f, 14f, 20f, 28f })
        {
            OceanSampler sampler = new() { Choppiness = 0.9f };
            sampler.SetSpectrum(OceanSpectrum.Build(wind, 0f));
            sampler.BuildNow(25.0);
            // c = -1 measures all cascades together; cascade 1 is sampled on a finer step.
            for (int c = -1; c < OceanSampler.CpuCascades; c++)
            {
                // Cascade 1 uses a 0.61 m grid step and a 0.03 m difference; every other pass,
                // including the combined one, uses 3.7 m and 0.1 m.
                float step = c == 1 ? 0.61f : 3.7f;
                float delta = c == 1 ? 0.03f : 0.1f;
                int count = 0;
                int[] below = new int[thresholds.Length];
                float worst = float.MaxValue;
                for (int j = 0; j < 100; j++)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        Vector2 p = new(i * step, j * step);
                        sampler.Displace(p, 25.0, 1f, c, out Vector3 d0, out _);
                        sampler.Displace(p + new Vector2(delta, 0), 25.0, 1f, c, out Vector3 d1, out _);
                        sampler.Displace(p + new Vector2(0, delta), 25.0, 1f, c, out Vector3 d2, out _);
                        // Forward-difference Jacobian of the horizontal map p → p + (d.X, d.Z). J
                        // is 1 where there is no distortion and drops to 0 or below where the
                        // surface folds. The off-diagonal term uses ∂X/∂z alone, squared. This
                        // report prints only and never calls Expect.
                        float xx = (float)(1.0 + (d1.X - d0.X) / delta);
                        float zz = (float)(1.0 + (d2.Z - d0.Z) / delta);
                        float xz = (float)((d2.X - d0.X) / delta);
                        float jacobian = xx * zz - xz * xz;
                        worst = MathF.Min(worst, jacobian);
                        // Counts are cumulative: a point with J = 0.55 counts under 0.6, 0.7, 0.8
                        // and 0.9 but not under 0.5.
                        for (int t = 0; t < thresholds.Length; t++)
                        {
                            if (jacobian < thresholds[t])
                            {
                                below[t]++;
                            }
                        }
                        count++;
                    }
                }
                string label = c < 0 ? "all" : $"c{c}";
                GD.Print($"[oceancheck] wind {wind,4:0} {label,3}: J min {worst:0.00}, below " +
                         string.Join(" ", thresholds.Select((t, i) => $"{t:0.0}:{100.0 * below[i] / count:0.0}%")));
            }
        }
    }

    /// <summary>The sampler's interpolated grid height must match the exact wave sum at
    /// random points.</summary>
    private static void CheckInterpolation(OceanSampler sampler)
    {
        sampler.BuildNow(17.0);
        // The same 14 m/s spectrum RunCpu gave the sampler is rebuilt, so the exact sum uses
        // identical coefficients.
        float[] spectrum = OceanSpectrum.Build(14f, 0.3f);
        float[] omegas = OceanSpectrum.Omegas;
        int size = 256;
        int half = size / 2;
        float t = 17f;
        System.Random rng = new(5);
        double sse = 0;
        double ssignal = 0;
        double worst = 0;
        for (int trial = 0; trial < 40; trial++)
        {
            // Points lie in a 900 m square. Each exact height walks every non-zero cell of every
            // CPU cascade, up to 65536 cells per cascade.
            Vector2 p = new((float)rng.NextDouble() * 900f, (float)rng.NextDouble() * 900f);
            double y = 0;
            for (int cascade = 0; cascade < OceanSampler.CpuCascades; cascade++)
            {
                float delta = OceanSpectrum.DeltaK(cascade);
                for (int j = 0; j < size; j++)
                {
                    for (int i = 0; i < size; i++)
                    {
                        // The layout is one 256×256 grid per cascade with four floats per cell,
                        // read as two complex amplitudes. Cells that are entirely zero contribute
                        // nothing and are skipped.
                        int idx = (cascade * size + j) * size + i;
                        int o = idx * 4;
                        if (spectrum[o] == 0 && spectrum[o + 1] == 0 && spectrum[o + 2] == 0 && spectrum[o + 3] == 0)
                        {
                            continue;
                        }
                        // Index i maps to wavenumber (i − 128)·ΔK, so index 128 is k = 0.
                        float kx = (i - half) * delta;
                        float ky = (j - half) * delta;
                        double omega = (double)omegas[idx] * t;
                        double c = Math.Cos(omega);
                        double s = Math.Sin(omega);
                        // Combines the first amplitude times e^{iωt} with the second times
                        // e^{−iωt} into one complex coefficient (hr, hi).
                        double hr = spectrum[o] * c - spectrum[o + 1] * s + spectrum[o + 2] * c + spectrum[o + 3] * s;
                        double hi = spectrum[o] * s + spectrum[o + 1] * c + spectrum[o + 3] * c - spectrum[o + 2] * s;
                        double phase = kx * p.X + ky * p.Y;
                        // Adds the real part of the coefficient times e^{i k·p}, which gives this
                        // wave's height at p.
                        y += hr * Math.Cos(phase) - hi * Math.Sin(phase);
                    }
                }
            }
            sampler.Displace(p, 17.0, 1f, out Vector3 d, out _);
            sse += (d.Y - y) * (d.Y - y);
            ssignal += y * y;
            worst = Math.Max(worst, Math.Abs(d.Y - y));
        }
        // Relative RMS error over the 40 points must stay under 2%; the 1e-12 floor avoids a
        // division by zero on a flat sea.
        double rel = Math.Sqrt(sse / Math.Max(ssignal, 1e-12));
        Expect(rel < 0.02, $"interpolated CPU height matches the exact wave sum (rel {rel:0.0000}, worst {worst * 100.0:0.0} cm)");
    }

    /// <summary>The CPU velocity field is the time derivative of the displacement field.</summary>
    private static void CheckVelocity(OceanSampler sampler)
    {
        Vector2[] probes = new Vector2[64];
        System.Random rng = new(3);
        for (int i = 0; i < probes.Length; i++)
        {
            probes[i] = new Vector2((float)rng.NextDouble() * 400f, (float)rng.NextDouble() * 400f);
        }
        Vector3[] before = new Vector3[probes.Length];
        sampler.BuildNow(50.0);
        for (int i = 0; i < probes.Length; i++)
        {
            sampler.Displace(probes[i], 50.0, 1f, out before[i], out _);
        }
        // Differencing two builds 10 ms apart gives the measured velocity, which is compared with
        // the velocity Displace reports at the later time.
        double dt = 0.01;
        sampler.BuildNow(50.0 + dt);
        double err = 0;
        double mag = 0;
        Vector3[] velocities = new Vector3[probes.Length];
        for (int i = 0; i < probes.Length; i++)
        {
            sampler.Displace(probes[i], 50.0 + dt, 1f, out Vector3 after, out Vector3 velocity);
            Vector3 measured = (after - before[i]) / (float)dt;
            err += (measured - velocity).LengthSquared();
            mag += velocity.LengthSquared();
            velocities[i] = after;
        }
        double rel = Math.Sqrt(err / Math.Max(mag, 1e-12));
        Expect(rel < 0.02, $"velocity field matches d(displacement)/dt (rel error {rel:0.0000})");

        // Extrapolated 30 ms from one snapshot, against a fresh build at that time.
        sampler.BuildNow(50.0);
        double worstDrift = 0;
        double peakAmplitude = 0;
        for (int i = 0; i < probes.Length; i++)
        {
            // Querying 50.03 while the snapshot is still at 50.0 makes Displace work 30 ms ahead
            // of its build. Fresh supplies the reference from a separate sampler built at 50.03,
            // and the drift limit is 1 cm.
            sampler.Displace(probes[i], 50.03, 1f, out Vector3 predicted, out _);
            Vector3 actual = Fresh(sampler, probes[i], 50.03);
            worstDrift = Math.Max(worstDrift, (predicted - actual).Length());
            peakAmplitude = Math.Max(peakAmplitude, Math.Abs(predicted.Y));
        }
        Expect(
            worstDrift < 0.01,
            $"30 ms extrapolation stays within {worstDrift * 1000.0:0.0} mm (peak height {peakAmplitude:0.00} m)");
    }

    /// <summary>
    /// A new sampler with the same choppiness and the hard-coded 14 m/s spectrum, which matches the
    /// spectrum RunCpu set on the shared sampler. The caller's sampler snapshot is therefore left
    /// unchanged.
    /// </summary>
    private static Vector3 Fresh(OceanSampler sampler, Vector2 p, double t)
    {
        OceanSampler other = new() { Choppiness = sampler.Choppiness };
        other.SetSpectrum(OceanSpectrum.Build(14f, 0.3f));
        other.BuildNow(t);
        other.Displace(p, t, 1f, out Vector3 d, out _);
        return d;
    }

    /// <summary>Chop sharpens crests and flattens troughs: height and the horizontal
    /// divergence of the displacement correlate negatively.</summary>
    private static void CheckCrests(OceanSampler sampler)
    {
        sampler.BuildNow(20.0);
        double sum = 0;
        double sumH = 0;
        double sumDiv = 0;
        const double eps = 0.5;
        for (int j = 0; j < 80; j++)
        {
            for (int i = 0; i < 80; i++)
            {
                Vector2 p = new(i * 5f, j * 5f);
                sampler.Displace(p, 20.0, 1f, out Vector3 d0, out _);
                sampler.Displace(p + new Vector2((float)eps, 0), 20.0, 1f, out Vector3 d1, out _);
                sampler.Displace(p + new Vector2((float)-eps, 0), 20.0, 1f, out Vector3 d2, out _);
                sampler.Displace(p + new Vector2(0, (float)eps), 20.0, 1f, out Vector3 d3, out _);
                sampler.Displace(p + new Vector2(0, (float)-eps), 20.0, 1f, out Vector3 d4, out _);
                // Central-difference horizontal divergence ∂X/∂x + ∂Z/∂z with a 0.5 m half-step; a
                // negative value means surface points converge.
                double div = (d1.X - d2.X + d3.Z - d4.Z) / (2.0 * eps);
                sum += d0.Y * div;
                sumH += d0.Y * d0.Y;
                sumDiv += div * div;
            }
        }
        // Correlation without subtracting means, over an 80×80 grid at 5 m spacing. It must be
        // below −0.3, with a small epsilon guarding a zero denominator.
        double correlation = sum / Math.Sqrt(sumH * sumDiv + 1e-12);
        Expect(correlation < -0.3, $"crests are sharpened, troughs flattened (height/divergence correlation {correlation:0.00})");
    }

    /// <summary>Inverse mapping: a landing point queried in XZ, with height unknown, comes
    /// back at that XZ.</summary>
    private static void CheckInverse(OceanSampler sampler)
    {
        sampler.BuildNow(30.0);
        System.Random rng = new(11);
        double worstResidual = 0;
        for (int trial = 0; trial < 200; trial++)
        {
            Vector2 p = new((float)rng.NextDouble() * 1000f, (float)rng.NextDouble() * 1000f);
            sampler.Evaluate(p, 30.0, _ => 1f, out float height, out Vector3 n, out Vector3 _, true);
            Vector2 source = sampler.SolveSource(p, 30.0, _ => 1f);
            sampler.Displace(source, 30.0, 1f, out Vector3 disp, out Vector3 _);
            // The residual is how far the solved source, moved by its own horizontal displacement,
            // lands from p. A non-upward normal or a non-finite height forces the check to fail.
            worstResidual = Math.Max(worstResidual, (source + new Vector2(disp.X, disp.Z) - p).Length());
            if (n.Y <= 0.0 || !float.IsFinite(height))
            {
                worstResidual = double.MaxValue;
            }
        }
        Expect(worstResidual < 0.02, $"inverse solve lands on the queried XZ (worst residual {worstResidual * 100.0:0.00} cm)");
    }

    /// <summary>The sea must be exactly periodic: the surface at a point repeats after a
    /// whole number of loops.</summary>
    private static void CheckPeriodic(OceanSampler sampler)
    {
        Vector2 p = new(123, 77);
        sampler.BuildNow(12.0);
        sampler.Displace(p, 12.0, 1f, out Vector3 a, out _);
        // 1212 − 12 = 1200 s, which is three of the 400 s loops named in the message; the allowed
        // drift is 1 mm.
        sampler.BuildNow(1212.0);
        sampler.Displace(p, 1212.0, 1f, out Vector3 b, out _);
        Vector3 drift = a - b;
        Expect(drift.Length() < 1e-3f, $"surface repeats exactly after 400 s (drift {(a - b).Length():0.0e0} m)");
    }

    /// <summary>Run the compute setup against a real device and window and compare its
    /// displacement grid with the CPU cascades.</summary>
    private static int RunGpu()
    {
        _failures = 0;
        // Fails early, with exit code 1, when no rendering device exists, as under --headless.
        if (!OceanCompute.Supported)
        {
            GD.PrintErr("[oceancheck] no RenderingDevice -- run with a window, not --headless.");
            return 1;
        }
        float[] spectrum = OceanSpectrum.Build(14f, 0.3f);
        OceanCompute compute = new();
        compute.SetSpectrum(spectrum);
        compute.Initialize();
        if (!compute.Ready)
        {
            GD.PrintErr("[oceancheck] OceanCompute did not initialise (shader import? separate render thread?).");
            return 1;
        }
        compute.Dispatch(42f, 0.016f, 0.9f, 0.35f);
        OceanSampler sampler = new() { Choppiness = 0.9f };
        sampler.SetSpectrum(spectrum);
        // The CPU sampler is built at the same time, 42, as the GPU dispatch, so both grids
        // describe the same instant.
        sampler.BuildNow(42.0);
        int size = 256;
        for (int c = 0; c < OceanSampler.CpuCascades; c++)
        {
            float[] gpu = compute.ReadDisplacement(c);
            // This reduces to 256 / CpuSize(c). A 64-point CPU grid gives stride 4, so GPU texel i
            // maps to CPU cell i/4.
            int cpuStride = (int)MathF.Round(OceanSpectrum.Lengths[c] / OceanSampler.CpuSize(c) / (OceanSpectrum.Lengths[c] / size));
            double err = 0;
            double signal = 0;
            double worst = 0;
            // Every third CPU cell is compared, stepping cpuStride·3 texels in each direction.
            for (int j = 0; j < size; j += cpuStride * 3)
            {
                for (int i = 0; i < size; i += cpuStride * 3)
                {
                    // The readback holds four floats per texel, and the first three are taken as
                    // the displacement.
                    int o = (j * size + i) * 4;
                    Vector3 g = new(gpu[o], gpu[o + 1], gpu[o + 2]);
                    Vector3 s = CpuCascade(sampler, c, i / cpuStride, j / cpuStride);
                    err += (g - s).LengthSquared();
                    signal += s.LengthSquared();
                    worst = Math.Max(worst, (g - s).Length());
                }
            }
            double rel = Math.Sqrt(err / Math.Max(signal, 1e-12));
            Expect(rel < 0.01, $"GPU cascade {c} matches the CPU grid (rel {rel:0.0000}, worst {worst * 1000.0:0.0} mm)");
        }
        compute.Dispose();
        GD.Print(_failures == 0 ? "[oceancheck] all passed" : $"[oceancheck] {_failures} FAILED");
        return _failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Reads cell (x, y) of the given cascade through GridValue for comparison with the GPU texel.
    /// </summary>
    private static Vector3 CpuCascade(OceanSampler sampler, int cascade, int x, int y) => sampler.GridValue(cascade, x, y);
}
