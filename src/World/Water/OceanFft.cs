using System;
using System.Runtime.CompilerServices;

namespace Zalteno.Core.World.Water;

/// <summary>
/// Floating-point inverse FFT in both dimensions on the CPU: radix-2 butterflies over a
/// precomputed twiddle table, with scratch buffers reused between calls.
/// </summary>
public sealed class OceanFft
{
    public int Size { get; }

    private readonly float[] _twRe, _twIm;
    private readonly int _log2;
    private readonly Scratch _scratch;

    public OceanFft(int size)
    {
        // size & (size - 1) is zero only for powers of two. The minimum size is 2.
        if (size < 2 || (size & (size - 1)) != 0)
            throw new ArgumentException($"FFT size must be a power of two, got {size}.");
        Size = size;
        _log2 = (int)Math.Log2(size);
        _scratch = new Scratch(size);

        _twRe = new float[size / 2];
        _twIm = new float[size / 2];
        for (int q = 0; q < size / 2; q++)
        {
            // The positive angle gives the e^{+i} kernel of the inverse transform. Only half a
            // turn is needed, indices 0..size/2 - 1.
            double a = 2 * Math.PI * q / size;
            _twRe[q] = (float)Math.Cos(a);
            _twIm[q] = (float)Math.Sin(a);
        }
    }

    /// <summary>
    /// Unnormalized inverse 2-D transform, in place on `re`/`im` laid out row-major with the
    /// Size resolution.
    /// </summary>
    /// <remarks>
    /// Only the rows from <paramref name="firstRow"/> to <paramref name="lastRow"/> get the row
    /// pass; the others are skipped, which is exact only when those spectrum rows are zero. The
    /// column pass always covers every column.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Inverse2D(float[] re, float[] im, int firstRow = 0, int lastRow = int.MaxValue)
    {
        int n = Size;
        // Clamped, so default or out-of-range bounds cover every row. If firstRow > lastRow, the
        // row pass is skipped entirely.
        firstRow = Math.Max(firstRow, 0);
        lastRow = Math.Min(lastRow, n - 1);
        var s = _scratch;

        // Rows first: contiguous accesses, no strided gather at all.
        for (int row = firstRow; row <= lastRow; row++)
        {
            int o = row * n;
            Array.Copy(re, o, s.ARe, 0, n);
            Array.Copy(im, o, s.AIm, 0, n);
            Transform(s);
            Array.Copy(s.ARe, 0, re, o, n);
            Array.Copy(s.AIm, 0, im, o, n);
        }

        // Then columns, each gathered into the scratch buffer, transformed and scattered back.
        for (int x = 0; x < n; x++)
        {
            // Strided gather: column x steps through the array by n.
            for (int y = 0; y < n; y++)
            {
                s.ARe[y] = re[y * n + x];
                s.AIm[y] = im[y * n + x];
            }
            Transform(s);
            for (int y = 0; y < n; y++)
            {
                re[y * n + x] = s.ARe[y];
                im[y * n + x] = s.AIm[y];
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void Transform(Scratch s)
    {
        int n = Size;
        int half = n / 2;
        var ar = s.ARe; var ai = s.AIm; var br = s.BRe; var bi = s.BIm;

        // Stockham autosort: ping‑pong between two buffers, unit stride on both ends, and the
        // output arrives in natural order with no bit reversal.
        for (int span = 1; span < n; span <<= 1)
        {
            int stride = n / (2 * span);
            for (int c = 0; c < half; c++)
            {
                // span is a power of two, so this is c mod span.
                int j = c & (span - 1);
                // j * stride < span * n / (2 * span) = n / 2, which stays inside the table.
                float wr = _twRe[j * stride], wi = _twIm[j * stride];
                float xr = ar[c], xi = ai[c], yr = ar[c + half], yi = ai[c + half];
                float tr = yr * wr - yi * wi;
                float ti = yr * wi + yi * wr;
                // dst = 2 * (c - j) + j, so each butterfly's pair lands span apart in the output.
                int dst = ((c - j) << 1) + j;
                br[dst] = xr + tr;
                bi[dst] = xi + ti;
                br[dst + span] = xr - tr;
                bi[dst + span] = xi - ti;
            }
            (ar, br) = (br, ar);
            (ai, bi) = (bi, ai);
        }
        // The result has to land in `s.ARe` because the caller copies from it; an odd number of
        // passes leaves it in the scratch side, so bring it home instead of reversing the order.
        if ((_log2 & 1) == 1)
        {
            Array.Copy(ar, s.ARe, n);
            Array.Copy(ai, s.AIm, n);
        }
    }

    private sealed class Scratch
    {
        public readonly float[] ARe, AIm, BRe, BIm;
        public Scratch(int n) { ARe = new float[n]; AIm = new float[n]; BRe = new float[n]; BIm = new float[n]; }
    }
}
