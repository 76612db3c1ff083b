using System;

namespace Zalteno.Core.World.Water;

public static class OceanSpectrum
{
    public const int Size = 256;
    public const int CascadeCount = 3;
    public static readonly float[] Lengths = [400.0f, 67.0f, 13.0f];
    private const float BandOverlap = 6.0f;
    public const float RepeatPeriod = 400.0f;
    public const float Gravity = 9.81f;
    private const float Fetch = 30000.0f;
    public const float MaxSignificantWaveHeight = 4.2f;
    private const float MinWind = 1.5f;
    private const float MaxWind = 28.0f;
    public const int Stride = 4;
    public static readonly float WindAtMaxHeight = MathF.Sqrt(Gravity * MaxSignificantWaveHeight / 0.21f);
    public static float Omega0 => MathF.PI * 2.0f / RepeatPeriod;
    private static float[]? _noise;
    private static float[]? _omega;
    private static readonly object Gate = new();

    private const int NoiseSeed = 20260808;

    public static float DeltaK(int cascade) => MathF.PI * 2.0f / Lengths[cascade];

    public static float BandLow(int cascade) =>
        cascade == 0 ? 0.0f : MathF.PI * 2.0f / Lengths[cascade] * BandOverlap;

    public static float BandHigh(int cascade) =>
        cascade == CascadeCount - 1 ? float.MaxValue : BandLow(cascade + 1);

    public static float[] Omegas
    {
        get
        {
            EnsureTables();
            return _omega!;
        }
    }

    /// <summary>Wavenumber of the standing swell's peak, in cascade 0 steps (a 100 m wave).</summary>
    private const float SwellPeakSteps = 4.0f;
    /// <summary>Spread of the swell about its peak wavenumber, in cascade 0 steps.</summary>
    private const float SwellWidthSteps = 1.0f;
    /// <summary>Power of the swell's cos² spread about its heading: a long, narrow swell.</summary>
    private const float SwellSpread = 16.0f;
    /// <summary>Salt that gives the swell its own noise, apart from the wind sea's.</summary>
    private const int SwellSalt = 7;

    /// <summary>The world's standing swell height in metres, from its seed: 0.35 to 1.1.</summary>
    public static float SwellHeightFor(int seed) =>
        0.35f + 0.75f * Unit(Mix((ulong)(uint)seed ^ 0x5357454C4CUL));

    /// <summary>The world's standing swell heading in radians, from its seed: [0, 2π).</summary>
    public static float SwellAngleFor(int seed) =>
        MathF.Min(Unit(Mix(Mix((ulong)(uint)seed) ^ 0x414E474C45UL)) * MathF.PI * 2.0f,
            MathF.BitDecrement(MathF.PI * 2.0f));

    /// <summary>
    /// The spectrum for a wind, into <paramref name="into"/> when it is the right size (else a
    /// new array), with a standing swell of <paramref name="swellHeight"/> metres from
    /// <paramref name="swellAngle"/> added to cascade 0. No swell leaves the wind sea untouched.
    /// </summary>
    public static float[] Build(float windSpeed, float windAngle, float[] into = null,
        float swellHeight = 0f, float swellAngle = 0f)
    {
        EnsureTables();
        const int n = Size;
        int half = n / 2;
        var h0 = into != null && into.Length == CascadeCount * n * n * 4
            ? into
            : new float[CascadeCount * n * n * 4];
        if (ReferenceEquals(h0, into)) Array.Clear(h0);
        float v = Math.Clamp(windSpeed, MinWind, MaxWind);

        // Above WindAtMaxHeight the peak frequency stops moving, because the wave height is
        // already held at its cap.
        float ve = MathF.Min(v, WindAtMaxHeight);
        float wp = MathF.Max(
            22.0f * MathF.Cbrt(Gravity * Gravity / (ve * Fetch)),
            0.05f);

        double movedVariance = 0.0;
        for (int cascade = 0; cascade < CascadeCount; cascade++)
        {
            float dk = DeltaK(cascade);
            float low = BandLow(cascade);
            // Capped at the cascade's highest representable wavenumber, dk · half, so no band
            // reaches past the grid's edge.
            float high = MathF.Min(BandHigh(cascade), dk * half);

            for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                float kx = (x - half) * dk;
                float kz = (z - half) * dk;
                // Texel index within the cascade-major layout; the noise table uses twice this
                // index and h0 four times it.
                int o = ((cascade * n + z) * n + x);

                float a1 = Amplitude(kx, kz, dk, low, high, wp, windAngle);
                float a2 = Amplitude(-kx, -kz, dk, low, high, wp, windAngle);
                if (a1 == 0.0f && a2 == 0.0f) continue;

                // The mirror of (x, z) about the centre texel, wrapped by masking; this relies on
                // Size being a power of two. For n = 256, x = 0 maps to 0 and x = 1 maps to 255.
                int mx = (n - x) & (n - 1);
                int mz = (n - z) & (n - 1);
                int m = ((cascade * n + mz) * n + mx);

                int s1 = o * 4;
                // Each texel stores its own amplitude times noise in the first pair and its mirror
                // texel's in the second, so the shader can form the conjugate pair without a
                // second lookup.
                h0[s1 + 0] = a1 * _noise![o * 2 + 0];
                h0[s1 + 1] = a1 * _noise![o * 2 + 1];
                h0[s1 + 2] = a2 * _noise![m * 2 + 0];
                // The mirror's imaginary part is negated to take the complex conjugate.
                h0[s1 + 3] = a2 * -_noise![m * 2 + 1];
                // Only the a1 half is summed; the doubling below counts the mirrored half.
                movedVariance += (double)a1 * a1
                    * (_noise![o * 2] * _noise![o * 2]
                       + _noise![o * 2 + 1] * _noise![o * 2 + 1]);
            }
        }

        // Scale the field to the significant wave height the wind calls
        // for (4·sqrt of the variance), capped at MaxSignificantWaveHeight.
        float target = Math.Clamp(0.21f * v * v / Gravity, 0.12f, MaxSignificantWaveHeight);
        // The variance floor keeps the division finite when every amplitude is zero, as when no
        // wavenumber falls inside any band.
        float moved = 4.0f * (float)Math.Sqrt(Math.Max(2.0 * movedVariance, 1.0e-12));
        float factor = target / moved;
        for (int i = 0; i < h0.Length; i++) h0[i] *= factor;

        if (swellHeight > 0f)
        {
            AddSwell(h0, swellHeight, swellAngle);
            // The swell rides on the wind sea, but the whole sea still keeps under the cap.
            double total = 0.0;
            for (int i = 0; i < h0.Length; i += 4)
                total += (double)h0[i] * h0[i] + (double)h0[i + 1] * h0[i + 1];
            float hs = 4.0f * (float)Math.Sqrt(2.0 * total);
            if (hs > MaxSignificantWaveHeight)
            {
                float cap = MaxSignificantWaveHeight / hs;
                for (int i = 0; i < h0.Length; i++) h0[i] *= cap;
            }
        }

        return h0;
    }

    /// <summary>
    /// Adds a narrow band of long waves from <paramref name="angle"/> to cascade 0, scaled so
    /// that it alone has the significant height <paramref name="height"/>.
    /// </summary>
    private static void AddSwell(float[] h0, float height, float angle)
    {
        const int n = Size;
        int half = n / 2;
        float dk = DeltaK(0);
        var a1 = new float[n * n];
        var a2 = new float[n * n];
        double variance = 0.0;
        for (int z = 0; z < n; z++)
        for (int x = 0; x < n; x++)
        {
            float kx = (x - half) * dk;
            float kz = (z - half) * dk;
            int o = z * n + x;
            a1[o] = SwellAmplitude(kx, kz, dk, angle);
            a2[o] = SwellAmplitude(-kx, -kz, dk, angle);
            SwellNoise(x, z, out float g0, out float g1);
            variance += (double)a1[o] * a1[o] * (g0 * g0 + g1 * g1);
        }
        if (variance <= 0.0) return;
        float factor = height / (4.0f * (float)Math.Sqrt(2.0 * variance));
        for (int z = 0; z < n; z++)
        for (int x = 0; x < n; x++)
        {
            int o = z * n + x;
            if (a1[o] == 0.0f && a2[o] == 0.0f) continue;
            int mx = (n - x) & (n - 1);
            int mz = (n - z) & (n - 1);
            SwellNoise(x, z, out float g0, out float g1);
            SwellNoise(mx, mz, out float m0, out float m1);
            h0[o * 4 + 0] += factor * a1[o] * g0;
            h0[o * 4 + 1] += factor * a1[o] * g1;
            h0[o * 4 + 2] += factor * a2[o] * m0;
            h0[o * 4 + 3] += factor * a2[o] * -m1;
        }
    }

    /// <summary>Unscaled swell amplitude at a wavevector: a ring about the peak, cos² about the heading.</summary>
    private static float SwellAmplitude(float kx, float kz, float dk, float angle)
    {
        float len = MathF.Sqrt(kx * kx + kz * kz);
        if (len < 1.0e-6f) return 0.0f;
        // Measured from the direction opposite the heading, as the wind sea's spread is.
        float theta = WrapAngle(MathF.Atan2(kz, kx) - (angle + MathF.PI));
        if (MathF.Abs(theta) >= MathF.PI * 0.5f) return 0.0f;
        float ring = MathF.Exp(-0.5f * Sq((len / dk - SwellPeakSteps) / SwellWidthSteps));
        return MathF.Sqrt(ring * MathF.Pow(MathF.Cos(theta), 2.0f * SwellSpread));
    }

    private static void SwellNoise(int x, int z, out float g0, out float g1) =>
        Gaussian(CascadeCount + SwellSalt, x, z, out g0, out g1);

    /// <summary>A hash's top 24 bits as a share in [0, 1).</summary>
    private static float Unit(ulong hash) => (hash >> 40) * (1.0f / (1 << 24));

    private static float Amplitude(float kx, float kz, float dk, float low,
        float high, float wp, float windAngle)
    {
        float len = MathF.Sqrt(kx * kx + kz * kz);
        if (len < 1.0e-6f || len < low || len >= high) return 0.0f;

        float w = MathF.Sqrt(Gravity * len);
        // Theta is measured from the direction opposite windAngle, wrapped into [-π, π] so the
        // sech² spread peaks at zero.
        float theta = WrapAngle(MathF.Atan2(kz, kx) - (windAngle + MathF.PI));
        float s = Jonswap(w, wp) * DonelanBanner(w, wp, theta);
        float jac = Gravity / (2.0f * w);

        // The Jacobian turns the spectrum over ω into one over |k|, and dividing by len gives a
        // spectrum over the 2D wavevector.
        return MathF.Sqrt(2.0f * s * jac / len) * dk;
    }

    private static float Jonswap(float w, float wp)
    {
        float sigma = w <= wp ? 0.07f : 0.09f;
        float peak = MathF.Exp(-0.5f * Sq((w - wp) / (sigma * wp)));
        return 96.23611f / MathF.Pow(w, 5.0f) * MathF.Exp(-1.25f * Sq(Sq(wp / w)))
            * MathF.Pow(3.3f, peak);
    }

    private static float DonelanBanner(float w, float wp, float theta)
    {
        float r = w / wp;
        float beta;
        if (r < 0.95f) beta = 2.61f * MathF.Pow(r, 1.3f);
        else if (r < 1.6f) beta = 2.28f * MathF.Pow(r, -1.3f);
        else
        {
            float eps = -0.4f + 0.8393f * MathF.Exp(-0.567f * MathF.Log(r * r));
            beta = MathF.Pow(10.0f, eps);
        }

        float sech = 1.0f / MathF.Cosh(beta * theta);
        return beta / (2.0f * MathF.Tanh(beta * MathF.PI)) * sech * sech;
    }

    private static float WrapAngle(float a)
    {
        a %= MathF.PI * 2.0f;
        if (a > MathF.PI) a -= MathF.PI * 2.0f;
        if (a < -MathF.PI) a += MathF.PI * 2.0f;
        return a;
    }

    private static float Sq(float v) => v * v;

    // Gaussian noise per wavenumber, one hashed stream per texel, generated
    // once. Re-drawing it per wind would restart the wind animation where
    // it is weather's whole point to be a continuous process. The phase
    // belongs to the wavenumber rather than the wind.
    private static void EnsureTables()
    {
        // Double-checked locking. _omega is assigned last, so any thread that sees it non-null
        // also sees _noise filled.
        if (_omega != null) return;
        lock (Gate)
        {
            if (_omega != null) return;

            const int n = Size;
            int half = n / 2;
            var noise = new float[CascadeCount * n * n * 2];
            var omega = new float[CascadeCount * n * n];
            float w0 = Omega0;

            for (int cascade = 0; cascade < CascadeCount; cascade++)
            {
                float dk = DeltaK(cascade);
                for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    int o = (cascade * n + z) * n + x;
                    Gaussian(cascade, x, z, out noise[o * 2], out noise[o * 2 + 1]);

                    float kx = (x - half) * dk;
                    float kz = (z - half) * dk;
                    // Frequencies are snapped down to whole multiples of Omega0, so the animation
                    // repeats exactly every RepeatPeriod seconds.
                    omega[o] = MathF.Floor(
                        MathF.Sqrt(Gravity * MathF.Sqrt(kx * kx + kz * kz)) / w0) * w0;
                }
            }

            _noise = noise;
            _omega = omega;
        }
    }

    private static void Gaussian(int cascade, int x, int y, out float g0, out float g1)
    {
        ulong state = Mix((ulong)NoiseSeed
            ^ ((ulong)(uint)cascade << 40) ^ ((ulong)(uint)y << 20) ^ (uint)x);
        // Adding 1 keeps u1 above zero, so the log stays finite.
        double u1 = ((state >> 11) + 1) * (1.0 / (1UL << 53));
        double u2 = (Mix(state) >> 11) * (1.0 / (1UL << 53));
        double r = Math.Sqrt(-2.0 * Math.Log(u1));
        double a = 2.0 * Math.PI * u2;
        g0 = (float)(r * Math.Cos(a));
        g1 = (float)(r * Math.Sin(a));
    }

    private static ulong Mix(ulong z)
    {
        z += 11400714819323198485UL;
        z = (z ^ (z >> 30)) * 13787848793156543929UL;
        z = (z ^ (z >> 27)) * 10723151780598845931UL;
        return z ^ (z >> 31);
    }
}
