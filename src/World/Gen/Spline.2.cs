using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// A one-dimensional interpolation curve through control points ascending in x, eased between neighbouring points.
/// Every preset describes its elevation over continentalness as one of these, which keeps the terrain pipeline data driven:
/// a preset is configuration, not code.
/// </summary>
public sealed class Spline
{
    private readonly float[] _xs;
    private readonly float[] _ys;

    /// <summary>
    /// Throws on an empty list or on any x equal to or below the one before, so every segment has a
    /// positive width.
    /// </summary>
    public Spline(IReadOnlyList<(float X, float Y)> points)
    {
        if (points.Count == 0)
        {
            throw new ArgumentException("A spline needs at least one control point.", nameof(points));
        }
        _xs = new float[points.Count];
        _ys = new float[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            if (i > 0 && points[i].X <= points[i - 1].X)
            {
                throw new ArgumentException(
                    $"Spline control points must ascend in x; point {i} is at {points[i].X} " +
                    $"but point {i - 1} is already at {points[i - 1].X}.", nameof(points));
            }
            _xs[i] = points[i].X;
            _ys[i] = points[i].Y;
        }
    }

    public int Count => _xs.Length;

    public float At(float x)
    {
        // Outside the control range the curve holds its end value rather than extrapolating, so a
        // one-point spline is a constant.
        if (x <= _xs[0])
        {
            return _ys[0];
        }
        int last = _xs.Length - 1;
        if (x >= _xs[last])
        {
            return _ys[last];
        }
        // A short segment; the point counts are single digits, so a scan beats a binary search and is easier to read.
        int i = 0;
        // Stops at the first segment whose right end is at or past x; the end checks above
        // guarantee such a segment exists.
        while (i < last && _xs[i + 1] < x)
        {
            i++;
        }
        // The eased blend makes the slope zero at every control point, so each point reads as a
        // shelf, not a crease.
        float t = TerrainNoise.SmoothStep(_xs[i], _xs[i + 1], x);
        return TerrainNoise.Lerp(_ys[i], _ys[i + 1], t);
    }
}
