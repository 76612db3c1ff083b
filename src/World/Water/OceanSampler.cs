using System;
using System.Threading.Tasks;
using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// CPU copy of the ocean at reduced cascade sizes, for physics queries: reading the GPU
/// displacement texture back would stall the render thread, so this evaluates the same
/// spectrum into its own grids on a worker and answers displacement, velocity, height and
/// normal from the last published snapshot. Only the first cascades get a CPU copy, and the
/// sizes halve from there.
/// </summary>
public sealed class OceanSampler
{
    private const float MaxExtrapolation = 0.25f;
    private const double SnapshotInterval = 1.0 / 30.0;
    /// <summary>
    /// Cascade sizes are powers of two, since Displace wraps indices with size−1 as a mask.
    /// </summary>
    private static readonly int[] CpuSizes = new[] { 256, 128 };
    public static int CpuCascades => CpuSizes.Length;
    public static int CpuSize(int cascade) => CpuSizes[cascade];
    private readonly OceanFft[] _ffts = new OceanFft[CpuSizes.Length];
    // Two snapshot slots alternate: the worker fills the back one while queries read the
    // published one, so no shared snapshot object exists to race over.
    private Snapshot _published = new();
    private Snapshot _building = new();

    /// <summary>Horizontal displacement scale, captured when a build starts.</summary>
    public float Choppiness { get; set; } = 1f;
    public bool Ready => _published.Valid;

    public OceanSampler()
    {
        for (int i = 0; i < CpuSizes.Length; i++)
        {
            _ffts[i] = new OceanFft(CpuSizes[i]);
        }
    }

    private Task _job;
    private float[] _h0, _h0Pending;

    /// <summary>Whether the sampler still reads <paramref name="h0"/>, as its spectrum or the next.</summary>
    public bool Holds(float[] h0) => h0 != null && (h0 == _h0 || h0 == _h0Pending);

    /// <summary>Taken up at the start of the next build.</summary>
    public void SetSpectrum(float[] h0)
    {
        _h0Pending = h0;
    }

    /// <summary>
    /// Publishes a finished build and starts the next one once the published snapshot is older
    /// than <see cref="SnapshotInterval"/>. One worker at a time; the build time is paid off-thread.
    /// </summary>
    public void Update(double time)
    {
        if (_job != null)
        {
            if (!_job.IsCompleted)
            {
                return;
            }

            if (_job.IsFaulted)
            {
                // A thrown build leaves whatever it wrote unpublishable and swallows the
                // exception in a discarded Task — without this the sea just stops responding.
                GD.PrintErr($"[OceanSampler] snapshot failed: {_job.Exception?.GetBaseException().Message}");
            }
            else
            {
                // Flip the slots before clearing _job: the worker doesn't touch it after
                // IsCompleted reads true, so this is the moment it means "not running".
                (_published, _building) = (_building, _published);
            }

            _job = null;
        }

        if (_h0Pending != null)
        {
            _h0 = _h0Pending;
            _h0Pending = null;
        }

        // A new build starts only once a spectrum exists and the published snapshot is at least
        // 1/30 s old.
        if (_h0 == null || (_published.Valid && time - _published.Time < SnapshotInterval))
        {
            return;
        }

        // The worker gets copies of the slot, spectrum and choppiness, so later setter calls
        // cannot change a build already running.
        Snapshot target = _building;
        float[] h0 = _h0;
        float chop = Choppiness;
        _job = Task.Run(() => Build(target, h0, time, chop));
    }

    /// <summary>
    /// Waits for any running worker, then builds and publishes on the calling thread, so the
    /// published snapshot is taken at exactly the asked time.
    /// </summary>
    public void BuildNow(double time)
    {
        // Waiting first keeps a running worker from writing into the same back slot this build is
        // about to fill.
        _job?.Wait();
        _job = null;
        if (_h0Pending != null)
        {
            _h0 = _h0Pending;
            _h0Pending = null;
        }

        if (_h0 == null)
        {
            return;
        }

        Build(_building, _h0, time, Choppiness);
        (_published, _building) = (_building, _published);
    }

    /// <summary>Runs on a worker (or in BuildNow on the caller), strictly between two publishes.</summary>
    private void Build(Snapshot snap, float[] h0, double time, float chop)
    {
        float[] omegas = OceanSpectrum.Omegas;
        int cpuFull = CpuSizes[0];
        int half = cpuFull / 2;
        // Build time is wrapped to 400 s before the float conversion, so the phase ω·t keeps its
        // precision during long sessions.
        float cpuT = (float)(time % 400.0);

        for (int ci = 0; ci < CpuSizes.Length; ci++)
        {
            Grid g = snap.Grids[ci];
            int size = CpuSizes[ci];
            int h = size / 2;
            float dk = OceanSpectrum.DeltaK(ci);
            // Only frequencies up to the cascade's band edge are filled, clamped to h−1 so m+h
            // stays in range; with 256 and h=128 support is at most 127.
            int support = Math.Min(h - 1, (int)MathF.Ceiling(OceanSpectrum.BandHigh(ci) / dk));
            for (int f = 0; f < 3; f++)
            {
                Array.Clear(g.Re[f]);
                Array.Clear(g.Im[f]);
            }

            for (int m = -support; m <= support; m++)
            {
                for (int n = -support; n <= support; n++)
                {
                    int o = (m + h) * size + n + h;
                    // h0 is always indexed on the full 256 grid of the same cascade, so a smaller
                    // CPU grid reads the centre of the GPU spectrum.
                    int cpuTexel = ((ci * cpuFull + m + half) * cpuFull) + n + half;
                    Evolve(h0, omegas, cpuTexel, n * dk, m * dk, cpuT, chop,
                        out g.Re[0][o], out g.Im[0][o], out g.Re[1][o], out g.Im[1][o],
                        out g.Re[2][o], out g.Im[2][o]);
                }
            }

            for (int f = 0; f < 3; f++)
            {
                // The transform is given the non-zero row band h±support, which lets it skip rows
                // that hold only zeros.
                _ffts[ci].Inverse2D(g.Re[f], g.Im[f], h - support, h + support);
            }
        }

        snap.Time = time;
        snap.Valid = true;
    }

    /// <summary>
    /// One texel's contribution at wrapped time <i>t</i>: h0(k) and its mirror term rotated by
    /// ω·t, packed two real fields per complex slot (dx + i·dz, dy + i·vy, vx + i·vz, where vy
    /// is the height's time derivative). k=0 contributes zero.
    /// </summary>
    public static void Evolve(float[] h0, float[] omegas, int texel, float kx, float kz, float t,
        float chop,
        out float dxdzRe, out float dxdzIm, out float dyvyRe, out float dyvyIm,
        out float vxvzRe, out float vxvzIm)
    {
        dxdzRe = dxdzIm = dyvyRe = dyvyIm = vxvzRe = vxvzIm = 0;
        float kLen = MathF.Sqrt((kx * kx) + (kz * kz));
        if (kLen < 1e-6f)
        {
            return; // mean level and mean slope stay exactly zero (tessendorf §2.2)
        }

        int b = texel * 4;
        float h0Pos2Re = h0[b], h0Pos2Im = h0[b + 1];
        float h0NegRe = h0[b + 2], h0NegIm = h0[b + 3];
        float omega = omegas[texel];
        float phi = omega * t;
        float c = MathF.Cos(phi), s = MathF.Sin(phi);
        float cRe = (h0Pos2Re * c) - (h0Pos2Im * s);
        float cIm = (h0Pos2Re * s) + (h0Pos2Im * c);
        float nRe = (h0NegRe * c) + (h0NegIm * s);
        float nIm = ((-h0NegRe) * s) + (h0NegIm * c);
        float cSumRe = cRe + nRe;
        float cSumIm = cIm + nIm;
        // The time derivative of h0·e^{iωt} is iω times each term; the mirror term turns the
        // opposite way, hence the difference.
        float cDiffRe = -omega * (cIm - nIm);
        float cDiffIm = omega * (cRe - nRe);
        // Horizontal displacement follows the unit wave direction scaled by choppiness, multiplied
        // by i to shift it a quarter phase from height.
        float sx = kx / kLen * chop, sz = kz / kLen * chop;
        dxdzRe = (-cSumIm * sx) - (cSumRe * sz);
        dxdzIm = (cSumRe * sx) - (cSumIm * sz);
        dyvyRe = cSumRe - cDiffIm;
        dyvyIm = cSumIm + cDiffRe;
        vxvzRe = (-cDiffIm * sx) - (cDiffRe * sz);
        vxvzIm = (cDiffRe * sx) - (cDiffIm * sz);
    }

    /// <summary>
    /// Displacement and velocity at <i>p</i>, summed over the CPU cascades with 4×4 Catmull-Rom
    /// taps, advanced from the snapshot's time along the velocity and scaled by <i>gate</i>
    /// (zero when <i>gate</i> &lt;= 0).
    /// </summary>
    public void Displace(Vector2 p, double time, float gate, out Vector3 disp, out Vector3 vel) => Displace(p, time, gate, -1, out disp, out vel);

    public void Displace(Vector2 p, double time, float gate, int only, out Vector3 disp, out Vector3 vel)
    {
        disp = Vector3.Zero;
        vel = Vector3.Zero;
        // Read once into a local: a publish during the query then cannot mix two snapshots.
        Snapshot snap = _published;
        if (!snap.Valid || gate <= 0)
        {
            return;
        }

        // Snapshots lag the query by up to a snapshot interval: advance the displacement along
        // the velocity by that gap, capped at MaxExtrapolation either way.
        float dt = Mathf.Clamp((float)(time - snap.Time), -MaxExtrapolation, MaxExtrapolation);

        for (int ci = 0; ci < CpuSizes.Length; ci++)
        {
            if (only >= 0 && ci != only)
            {
                continue;
            }

            Grid g = snap.Grids[ci];
            int size = g.Size;
            // Example: a 256 grid over a 100 m cascade gives 2.56 texels per metre.
            float pixPerMetre = size / OceanSpectrum.Lengths[ci];
            float px = p.X * pixPerMetre;
            float py = p.Y * pixPerMetre;
            float fx = MathF.Floor(px), fy = MathF.Floor(py);
            float tx = px - fx, ty = py - fy;
            int ix = (int)fx, iy = (int)fy;
            CatmullRom(tx, out float w0x, out float w1x, out float w2x, out float w3x);
            CatmullRom(ty, out float w0y, out float w1y, out float w2y, out float w3y);

            ReadOnlySpan<float> dxm = g.Re[0], dzm = g.Im[0];
            ReadOnlySpan<float> dym = g.Re[1], vym = g.Im[1];
            ReadOnlySpan<float> vxm = g.Re[2], vzm = g.Im[2];
            int mask = size - 1; // power of two (OceanFft.Size)
            for (int dy = 0; dy < 4; dy++)
            {
                int sy = (iy + dy - 1) & mask; // taps iy-1..iy+2
                int row = sy * size;
                float wy = dy switch { 0 => w0y, 1 => w1y, 2 => w2y, _ => w3y };
                for (int dx = 0; dx < 4; dx++)
                {
                    int sx = (ix + dx - 1) & mask;
                    int o = row + sx;
                    float wx = dx switch { 0 => w0x, 1 => w1x, 2 => w2x, _ => w3x };
                    // The centred spectrum leaves a (−1)^(x+y) checkerboard on the grid;
                    // undo it per tap.
                    float w = (sx + sy & 1) == 0 ? wx * wy : -wx * wy;
                    disp.X += dxm[o] * w;
                    disp.Y += dym[o] * w;
                    disp.Z += dzm[o] * w;
                    vel.X += vxm[o] * w;
                    vel.Y += vym[o] * w;
                    vel.Z += vzm[o] * w;
                }
            }
        }

        // Extrapolation is applied before the gate, so a zero gate also cancels the lag
        // correction.
        disp = (disp + (vel * dt)) * gate;
        vel *= gate;
    }

    /// <summary>The CPU-evaluated cascade <i>cascade</i> at grid point (<i>x</i>,<i>y</i>), unscrambled. Test/sampling use.</summary>
    public Vector3 GridValue(int cascade, int x, int y)
    {
        Grid g = _published.Grids[cascade];
        int i = (y * g.Size) + x;
        float sign = (x + y & 1) == 0 ? 1f : -1f;
        return new Vector3(g.Re[0][i], g.Re[1][i], g.Im[0][i]) * sign;
    }

    private static void CatmullRom(float t, out float w0, out float w1, out float w2, out float w3)
    {
        float t2 = t * t;
        float t3 = t2 * t;
        // Catmull-Rom weights always sum to 1 for any t, so a constant field reads back unchanged.
        w0 = 0.5f * (-t3 + (2f * t2) - t);
        w1 = 0.5f * ((3f * t3) - (5f * t2) + 2f);
        w2 = 0.5f * ((-3f * t3) + (4f * t2) + t);
        w3 = 0.5f * (t3 - t2);
    }

    /// <summary>
    /// The undisplaced point whose surface lands horizontally on <i>target</i>: up to eight
    /// Newton steps on a finite-difference Jacobian, halved error steps where it folds, each
    /// step capped at 2 m.
    /// </summary>
    public Vector2 SolveSource(Vector2 target, double time, Func<Vector2, float> gateAt)
    {
        const float h = 0.05f;
        Vector2 p = target;
        for (int iter = 0; iter < 8; iter++)
        {
            // Solves p + d(p) = target horizontally; starting at target is exact when the
            // horizontal displacement is zero.
            Displace(p, time, gateAt(p), out Vector3 d0, out Vector3 unused);
            Vector2 err = p + new Vector2(d0.X, d0.Z) - target;
            if (err.LengthSquared() < 1e-8f)
            {
                break;
            }

            // The gate is taken at p for both offset samples, so the difference measures
            // displacement alone and not a change in gate.
            Displace(p + new Vector2(h, 0f), time, gateAt(p), out Vector3 dX, out unused);
            Displace(p + new Vector2(0f, h), time, gateAt(p), out Vector3 dZ, out unused);
            float a = 1f + ((dX.X - d0.X) / h);
            float b = (dZ.X - d0.X) / h;
            float c = (dX.Z - d0.Z) / h;
            float d = 1f + ((dZ.Z - d0.Z) / h);
            float det = (a * d) - (b * c);
            // Below a determinant of 0.05 the surface is folding or close to it, so the inverse is
            // replaced by a damped step along the error.
            Vector2 step = det > 0.05f
                ? new Vector2((d * err.X) - (b * err.Y), (-c * err.X) + (a * err.Y)) / det
                : err * 0.5f;
            float len = step.Length();
            if (len > 2f)
            {
                step *= 2f / len;
            }

            p -= step;
        }

        return p;
    }

    /// <summary>
    /// Height, normal and velocity of the surface above <i>target</i>. The normal comes from
    /// central differences of displaced positions 0.25 m either side of the source point.
    /// </summary>
    public void Evaluate(Vector2 target, double time, Func<Vector2, float> gateAt, out float height,
        out Vector3 normal, out Vector3 velocity, bool wantNormal = true)
    {
        height = 0f;
        normal = Vector3.Up;
        velocity = Vector3.Zero;
        if (!_published.Valid)
        {
            return;
        }

        // Height is read at the source point, so it is the surface above target rather than the
        // height of the undisplaced point there.
        Vector2 p = SolveSource(target, time, gateAt);

        Vector3 Surface(float ox, float oz)
        {
            var q = new Vector2(p.X + ox, p.Y + oz);
            Displace(q, time, gateAt(q), out Vector3 qd, out Vector3 _);
            return new Vector3(q.X + qd.X, qd.Y, q.Y + qd.Z);
        }

        Displace(p, time, gateAt(p), out Vector3 disp, out Vector3 vel);
        height = disp.Y;
        velocity = vel;
        if (!wantNormal)
        {
            return;
        }

        const float span = 0.25f;
        Vector3 tangentX = Surface(span, 0f) - Surface(-span, 0f);
        Vector3 tangentZ = Surface(0f, span) - Surface(0f, -span);
        // Z×X keeps the normal pointing up: on flat water it gives (0, +, 0).
        Vector3 n = tangentZ.Cross(tangentX);
        normal = n.LengthSquared() > 1e-12f ? n.Normalized() : Vector3.Up;
    }

    /// <summary>
    /// One CPU cascade's spatial fields after the inverse transform: three complex grids, each
    /// packing two real fields.
    /// </summary>
    private sealed class Grid
    {
        public readonly float[][] Re = new float[3][];
        public readonly float[][] Im = new float[3][];
        public readonly int Size;

        public Grid(int size)
        {
            Size = size;
            for (int i = 0; i < 3; i++)
            {
                Re[i] = new float[size * size];
                Im[i] = new float[size * size];
            }
        }
    }

    private sealed class Snapshot
    {
        public readonly Grid[] Grids = new Grid[CpuSizes.Length];
        public double Time;
        public bool Valid;

        public Snapshot()
        {
            for (int i = 0; i < CpuSizes.Length; i++)
            {
                Grids[i] = new Grid(CpuSizes[i]);
            }
        }
    }
}
