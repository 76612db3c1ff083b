/*
 * Computes an unscaled inverse Fourier transform over a square grid that is stored row by row in
 * separate real and imaginary arrays. The constructor fixes the size and fills a half-size table
 * of positive-exponent twiddle factors. Inverse2D copies each selected row, then each column, into
 * one shared scratch buffer, runs Transform on it and writes the result back. Transform alternates
 * between two buffer pairs, so its output comes out in natural order without a bit-reversal step.
 */
using System;
using System.Runtime.CompilerServices;

namespace Zalteno.Core.World.Water;

/// <summary>
/// Radix-2 FFT at a fixed N.
/// </summary>
public sealed class OceanFft
{
    public int Size { get; }

    /// <summary>
    /// Entry k holds cos and sin of 2πk/N for k below N/2. A stage of length len reads every
    /// N/(2·len)-th entry, so all stages share this one table.
    /// </summary>
    private readonly float[] _twRe, _twIm;
    private readonly int _log2;

    /// <summary>
    /// Every call reuses this one buffer set, so transforms on the same instance must not overlap.
    /// </summary>
    private readonly Scratch _scratch;

    public OceanFft(int size)
    {
        // A power of two has a single set bit, so size & (size - 1) is zero for it: 8 & 7 = 0
        // passes, while 12 & 11 = 8 throws.
        if (size < 2 || (size & (size - 1)) != 0)
            throw new ArgumentException($"FFT size must be a power of two, got {size}.");
        Size = size;
        _log2 = (int)Math.Log2(size);
        _scratch = new Scratch(size);
        _twRe = new float[size / 2];
        _twIm = new float[size / 2];
        for (var k = 0; k < size / 2; k++)
        {
            var a = 2 * Math.PI * k / size;
            _twRe[k] = (float)Math.Cos(a);
            _twIm[k] = (float)Math.Sin(a);
        }
    }

    /// <summary>
    /// Inverse transform in rows [firstRow, lastRow], then in all columns.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Inverse2D(float[] re, float[] im, int firstRow = 0, int lastRow = int.MaxValue)
    {
        var n = Size;
        firstRow = Math.Max(firstRow, 0);
        // Out-of-range bounds are clamped to the grid. If firstRow ends above lastRow, the row
        // pass does nothing, yet every column is still transformed.
        lastRow = Math.Min(lastRow, n - 1);
        var s = _scratch;

        for (var row = firstRow; row <= lastRow; row++)
        {
            var off = row * n;
            Array.Copy(re, off, s.ARe, 0, n);
            Array.Copy(im, off, s.AIm, 0, n);
            Transform(s);
            Array.Copy(s.ARe, 0, re, off, n);
            Array.Copy(s.AIm, 0, im, off, n);
        }

        for (var col = 0; col < n; col++)
        {
            for (var r = 0; r < n; r++)
            {
                s.ARe[r] = re[r * n + col];
                s.AIm[r] = im[r * n + col];
            }
            Transform(s);
            for (var r = 0; r < n; r++)
            {
                re[r * n + col] = s.ARe[r];
                im[r * n + col] = s.AIm[r];
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void Transform(Scratch s)
    {
        var n = Size;
        var half = n / 2;
        var aRe = s.ARe; var aIm = s.AIm;
        var bRe = s.BRe; var bIm = s.BIm;

        // Each stage pairs element i with element i + N/2 and writes the two results len apart,
        // doubling len until it reaches N. No division by N is applied.
        for (var len = 1; len < n; len <<= 1)
        {
            var twMask = len - 1;
            var twStep = n / (2 * len);
            for (var i = 0; i < half; i++)
            {
                var j = i & twMask;
                var wRe = _twRe[j * twStep];
                var wIm = _twIm[j * twStep];
                var uRe = aRe[i]; var uIm = aIm[i];
                var vRe = aRe[i + half]; var vIm = aIm[i + half];
                var tvRe = vRe * wRe - vIm * wIm;
                var tvIm = vRe * wIm + vIm * wRe;
                // For N = 8 and len = 2, i = 3 gives j = 1 and twiddle index 2 (angle π/2), and it
                // writes its outputs to positions 5 and 7.
                var k = ((i - j) << 1) + j;
                bRe[k] = uRe + tvRe; bIm[k] = uIm + tvIm;
                bRe[k + len] = uRe - tvRe; bIm[k + len] = uIm - tvIm;
            }
            (aRe, bRe) = (bRe, aRe);
            (aIm, bIm) = (bIm, aIm);
        }

        // Each stage swaps the buffer roles, so after an odd number of stages the result is in B
        // and must be copied back to A, where callers read it.
        if ((_log2 & 1) == 1)
        {
            Array.Copy(aRe, s.ARe, n); Array.Copy(aIm, s.AIm, n);
        }
    }

    private sealed class Scratch
    {
        public readonly float[] ARe, AIm, BRe, BIm;
        public Scratch(int n)
        {
            ARe = new float[n]; AIm = new float[n];
            BRe = new float[n]; BIm = new float[n];
        }
    }
}
