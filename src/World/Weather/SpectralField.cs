using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// A sea state as a sum of travelling sines:
/// <c>f(p, t) = Σ aᵢ·sin(kᵢ·p − ωᵢ·t + φᵢ)</c>.
///
/// The wavelengths are log-spaced from the longest to the shortest given, their amplitudes
/// tapered towards the short end and scaled so that they add up to <see cref="Peak"/>.
/// Every wave is carried along the storm steering, plus a small seeded intrinsic speed.
///
/// Nothing accumulates: the same point at the same time gives the same number whether
/// or not the player was ever standing there. Every term is a sine, so
/// <see cref="Sample"/> is bounded by ±<see cref="Peak"/>.
/// </summary>
public sealed class SpectralField
{
    private readonly float[] _amplitude;
    private readonly float[] _waveX;   // kᵢ·x̂, radians per metre
    private readonly float[] _waveZ;   // kᵢ·ẑ
    private readonly double[] _angularSpeed; // ωᵢ, radians per second
    private readonly float[] _phase;

    /// <summary>The largest value the sum can reach — the sum of the amplitudes — in metres.</summary>
    public float Peak { get; }

    /// <summary>RMS of the sum, in metres.</summary>
    public float Sigma { get; }

    /// <summary>The steering direction these waves are carried along, in the XZ plane.</summary>
    public Vector2 Steering { get; }

    public SpectralField(int seed, int waves, float shortestMetres, float longestMetres,
        float peak, Vector2 steering, float intrinsicFraction = 0.25f, float taper = 0.45f)
    {
        // Fewer than one wave is raised to one, so the arrays are never empty and Sample always
        // sums at least one term.
        waves = System.Math.Max(waves, 1);
        _amplitude = new float[waves];
        _waveX = new float[waves];
        _waveZ = new float[waves];
        _angularSpeed = new double[waves];
        _phase = new float[waves];
        Steering = steering;

        float c = (float)steering.Length();
        float total = 0f;

        for (int i = 0; i < waves; i++)
        {
            // u runs from 0 at the longest wavelength to 1 at the shortest. A lone wave sits
            // mid-band, at the geometric mean: a 2 to 200 m band gives 20 m.
            float u = waves == 1 ? 0.5f : i / (float)(waves - 1);

            // Log-spaced across the band, then pulled a few percent off-grid so no two
            // worlds line their harmonics up.
            float wavelength = longestMetres * Mathf.Pow(shortestMetres / longestMetres, u);
            wavelength *= WorldSeed.ToRange(WorldSeed.Hash(seed, i, 0), 0.86f, 1.19f);
            // k is the wavenumber; a 20 m wavelength gives about 0.314 radians per metre.
            float k = (float)(2.0 * System.Math.PI / wavelength);

            float angle = WorldSeed.ToRange(WorldSeed.Hash(seed, i, 1), 0f, Mathf.Tau);
            // The direction components carry k, so their dot product with a position is already a
            // phase in radians.
            _waveX[i] = Mathf.Cos(angle) * k;
            _waveZ[i] = Mathf.Sin(angle) * k;
            _phase[i] = WorldSeed.ToRange(WorldSeed.Hash(seed, i, 2), 0f, Mathf.Tau);

            // The weight falls from 1 at the long end to taper at the short end, then is jittered.
            // Only the ratios matter here, because the scale below sets the absolute size.
            float shape = Mathf.Lerp(1f, taper, u) * WorldSeed.ToRange(WorldSeed.Hash(seed, i, 3), 0.7f, 1.3f);
            _amplitude[i] = shape;
            total += shape;

            // Carried along the steering (k·v); plus a small seeded intrinsic speed so the
            // sea gets a body that is not just one rolling front.
            double travel = _waveX[i] * steering.X + _waveZ[i] * steering.Y;
            double intrinsic = WorldSeed.ToRange(WorldSeed.Hash(seed, i, 4), -1f, 1f)
                * intrinsicFraction * c * k;
            _angularSpeed[i] = travel + intrinsic;
        }

        // Weights of 1 and 0.45 with a peak of 2.9 give a scale of 2, so the amplitudes become 2
        // and 0.9. A total of zero or less leaves every amplitude zero.
        float scale = total > 0f ? peak / total : 0f;
        float sumSquares = 0f;
        for (int i = 0; i < waves; i++)
        {
            _amplitude[i] *= scale;
            // A sine of amplitude a has a mean square of a²/2, and with independent phases these
            // add. One wave of amplitude 2 gives a Sigma of about 1.414.
            sumSquares += _amplitude[i] * _amplitude[i] * 0.5f;
        }

        Peak = peak;
        Sigma = Mathf.Sqrt(sumSquares);
    }

    /// <summary>
    /// Scale the temporal speed of every component by <paramref name="factor"/>, in place,
    /// leaving <see cref="Steering"/> and all directions alone.
    ///
    /// A factor of zero or below is ignored. Repeated calls compound.
    /// </summary>
    public void ScaleTempo(double factor)
    {
        // Zero or below would freeze or reverse the sea, so it is ignored.
        if (factor <= 0d) return;
        for (int i = 0; i < _angularSpeed.Length; i++)
        {
            // Travel and intrinsic speed scale together. A factor of 2 followed by 0.5 restores
            // the original speeds.
            _angularSpeed[i] *= factor;
        }
    }

    /// <summary>
    /// The sea level at a point of the world surface, its slope there and its rate of change.
    /// <c>Value</c> is metres above the mean; <c>Gradient</c> is its slope along X and Z;
    /// <c>Tendency</c> is how fast the value changes, in metres per second.
    /// </summary>
    public readonly record struct Reading(float Value, Vector2 Gradient, float Tendency);

    /// <summary>
    /// The sea, its slope and its rate of change at a world position and time.
    /// </summary>
    public Reading Sample(float x, float z, double seconds)
    {
        float height = 0f;
        float dx = 0f;
        float dz = 0f;
        float tend = 0f;

        for (int i = 0; i < _amplitude.Length; i++)
        {
            // This is done in double because ω·t keeps growing over a long session, and a float
            // would lose the phase.
            double argument = (double)_waveX[i] * x + (double)_waveZ[i] * z - _angularSpeed[i] * seconds + _phase[i];
            // The argument is reduced while still a double, so the float cast stays small. The %
            // keeps the dividend's sign, so the result can be negative, which sine and cosine
            // accept.
            argument %= System.Math.Tau;

            float sin = Mathf.Sin((float)argument);
            float cos = Mathf.Cos((float)argument);
            float a = _amplitude[i];

            height += a * sin;   // Σ a·sin(argument)
            dx += a * _waveX[i] * cos;   // ∂/∂x   =  Σ a·kx·cos(argument)
            dz += a * _waveZ[i] * cos;   // ∂/∂z   =  Σ a·kz·cos(argument)

            // ∂/∂t   =  −Σ a·ω·cos(argument)
            tend -= a * (float)_angularSpeed[i] * cos;
        }

        return new Reading(height, new Vector2(dx, dz), tend);
    }

    /// <summary>
    /// The sea level in metres at a world position and time. Negative is water lower than
    /// level. Position is the full XZ plane; movement needs no simulation because every
    /// component is analytic in time.
    /// </summary>
    public float ValueAt(float x, float z, double seconds) => Sample(x, z, seconds).Value;
}
