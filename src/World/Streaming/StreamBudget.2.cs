using System;
using Godot;

namespace Zalteno.Core.World.Streaming;

/// <summary>
/// A time budget in microseconds shared by all streaming work within one process frame.
/// </summary>
public static class StreamBudget
{
    private static long _spent;

    /// <summary>
    /// MaxValue so the first call always rolls over to the current frame.
    /// </summary>
    private static ulong _frame = ulong.MaxValue;

    /// <summary>Microseconds all streaming work may spend per frame.</summary>
    public static long FrameUsec { get; set; } = 3000;

    /// <summary>What is left this frame, capped at the caller's own limit.</summary>
    public static long Allowance(long ownCapUsec)
    {
        Roll();
        // Can be zero or negative once the frame's spending has passed FrameUsec.
        return Math.Min(ownCapUsec, FrameUsec - _spent);
    }

    /// <summary>Records time spent this frame.</summary>
    public static void Spend(ulong usec)
    {
        Roll();
        _spent += (long)usec;
    }

    private static void Roll()
    {
        // Every call in a new process frame resets spending first, so leftover time never carries
        // over.
        ulong frame = Engine.GetProcessFrames();
        if (frame != _frame)
        {
            _frame = frame;
            _spent = 0;
        }
    }
}
