using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// A resolved route: the points the solver produced, plus how far along the route
/// each of them lies.
/// </summary>
public sealed class GpsRoute
{
    private readonly GpsRoutePoint[] _points;
    private readonly float[] _along;

    public GpsRoute(GpsTravelMode mode, IReadOnlyList<GpsRoutePoint> points, bool reached)
    {
        Mode = mode;
        Reached = reached;
        _points = new GpsRoutePoint[points.Count];
        _along = new float[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            _points[i] = points[i];
            // Running distance along the route: points (0,0), (3,4), (3,10) give 0, 5, 11.
            _along[i] = i == 0 ? 0.0f : (float)(_along[i - 1] + points[i - 1].Position.DistanceTo(points[i].Position));
        }
    }

    public GpsTravelMode Mode { get; }
    public bool Reached { get; }
    public IReadOnlyList<GpsRoutePoint> Points => _points;
    public float Length => _along.Length == 0 ? 0.0f : _along[^1];

    /// <summary>
    /// An index outside the range reads the nearest end.
    /// </summary>
    public float AlongAt(int index) => _along[Math.Clamp(index, 0, _along.Length - 1)];

    /// <summary>
    /// Nearest distance from `at` to the route, searching forward from the
    /// last segment found so the marker never jumps back across a loop
    /// or anywhere the route doubles back on itself.
    /// `segment` carries the hint in and the result out; `along` turns that
    /// segment into how far in the player is.
    /// </summary>
    public float Nearest(Vector2 at, int fromSegment, out int segment, out float along)
    {
        // Clamp the hint to the last segment's start. Max keeps the upper bound non-negative on
        // routes of fewer than two points.
        segment = Math.Clamp(fromSegment, 0, Math.Max(0, _points.Length - 2));
        along = _along.Length == 0 ? 0.0f : _along[segment];
        // With one point the distance is to that point. With none it is infinity. In both cases
        // segment and along stay 0.
        if (_points.Length < 2)
            return _points.Length == 1 ? (float)at.DistanceTo(_points[0].Position) : float.PositiveInfinity;

        float best = float.PositiveInfinity;
        // Segments before the hint are never searched, even when nearer.
        for (int i = segment; i < _points.Length - 1; i++)
        {
            Godot.Vector2 a = _points[i].Position;
            Godot.Vector2 b = _points[i + 1].Position;
            Godot.Vector2 leg = b - a;
            float lengthSq = (float)leg.LengthSquared();
            // Project onto the leg, clamped to its ends; a zero-length leg snaps to its start.
            // From (0,0) to (10,0), at (4,3) gives t 0.4, distance 3 and along +4.
            float t = lengthSq > 1e-6f ? (float)Mathf.Clamp((at - a).Dot(leg) / lengthSq, 0.0, 1.0) : 0.0f;
            float distance = (float)at.DistanceTo(a + leg * t);
            // Strict less-than keeps the earlier segment on a tie.
            if (distance < best)
            {
                best = distance;
                segment = i;
                along = _along[i] + Mathf.Sqrt(lengthSq) * t;
            }
        }
        return best;
    }

    /// <summary>The world point `along` metres in from the start of the route.</summary>
    public Godot.Vector2 PointAt(float along)
    {
        if (_points.Length == 0) return Godot.Vector2.Zero;
        if (along <= 0.0f) return _points[0].Position;
        for (int i = 1; i < _points.Length; i++)
        {
            // Stop at the first point at or past along.
            if (_along[i] < along) continue;
            // With 0, 5, 11, PointAt(8) lands halfway along the second span. A zero-length span
            // returns its far end.
            float spanLength = _along[i] - _along[i - 1];
            float spanT = spanLength > 1e-6f ? (along - _along[i - 1]) / spanLength : 1.0f;
            return _points[i - 1].Position.Lerp(_points[i].Position, spanT);
        }
        // Beyond the route's length, hold at the last point.
        return _points[^1].Position;
    }
}
