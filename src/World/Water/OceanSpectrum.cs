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

    public static float[] Build(float windSpeed, float windAngle)
    {
        EnsureTables();
        const int n = Size;
        int half = n / 2;
        var h0 = new float[CascadeCount * n * n * 4];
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

        return h0;
    }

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
