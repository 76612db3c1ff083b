/*
 * Keeps the last 64 positions of a player as a ring buffer. Index 0 is the newest point.
 */
using Godot;

namespace Zalteno.Core.World.Life;

public sealed class PlayerTrail
{
    public readonly record struct Point(Vector3 Position, double Time);

    public const float Spacing = 0.6f;
    public const int Capacity = 64;
    public const double MaxAge = 45;
    public const float Jump = 6f;

    private readonly Point[] _points = new Point[Capacity];
    private int _newest = -1;

    public int Count { get; private set; }
    public double Now { get; private set; }

    public Point this[int index]
    {
        // Counts back from _newest with wraparound; with _newest 2, index 5 maps to slot 61.
        get => _points[((_newest - index) % Capacity + Capacity) % Capacity];
    }

    public void Record(Vector3 position, double now)
    {
        Now = now;
        // Oldest points older than MaxAge are dropped by shrinking Count.
        while (Count > 0 && now - this[Count - 1].Time > MaxAge)
        {
            Count--;
        }
        if (Count > 0)
        {
            var gap = (float)this[0].Position.DistanceTo(position);
            // Moves shorter than Spacing add no point.
            if (gap < Spacing)
            {
                return;
            }
            // A jump longer than Jump, such as a teleport, wipes the trail before the new point is
            // stored.
            if (gap > Jump)
            {
                Count = 0;
            }
        }
        _newest = (_newest + 1) % Capacity;
        _points[_newest] = new Point { Position = position, Time = now };
        Count = Mathf.Min(Count + 1, Capacity);
    }
}
