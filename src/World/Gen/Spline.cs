using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// The piecewise shore profile: an x-ascending sea chart the island goes up
/// along, read through smoothstep segments so control points bend the
/// gradient instead of kinking it.
/// </summary>
public sealed class Spline
{
    readonly float[] _xs;
    readonly float[] _ys;

    public Spline(IReadOnlyList<(float X, float Y)> points)
    {
        if (points.Count == 0)
            throw new ArgumentException("A spline needs at least one control point.", nameof(points));

        _xs = new float[points.Count];
        _ys = new float[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            // Points must ascend strictly. An equal x would make a zero-width segment.
            if (i > 0 && points[i].X <= points[i - 1].X)
                throw new ArgumentException(
                    $"Spline control points must ascend in x; point {i} is at {points[i].X} " +
                    $"but point {i - 1} is already at {points[i - 1].X}.", nameof(points));
            _xs[i] = points[i].X;
            _ys[i] = points[i].Y;
        }
    }

    public int Count => _xs.Length;

    public float At(float x)
    {
        // Outside the control points the end values hold, so a single point gives a constant.
        if (x <= _xs[0])
            return _ys[0];
        var last = _xs.Length - 1;
        if (x >= _xs[last])
            return _ys[last];

        var i = 0;
        // This is a linear scan on every call. An x exactly on an interior point reads the segment
        // ending there, at t = 1.
        while (i < last && _xs[i + 1] < x)
            i++;

        var t = TerrainNoise.SmoothStep(_xs[i], _xs[i + 1], x);
        return TerrainNoise.Lerp(_ys[i], _ys[i + 1], t);
    }
}
