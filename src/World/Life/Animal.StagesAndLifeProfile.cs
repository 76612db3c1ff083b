using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Godot.NativeInterop;
using Zalteno.Core.Actor;

namespace Zalteno.Core.World.Life;

/// <summary>
/// A living animal in the world.
/// </summary>
public sealed partial class Animal : CharacterBody3D
{
    /// <summary>
    /// The motion stages. Count stays last, so its value (17) is the number of stages above it and
    /// can size a per-stage table. A new stage goes above Count.
    /// </summary>
    private enum Stage
    {
        Drive, Water, StepUp, Slide, Scenery, StepDown, Ground, Landing,
        TripCheck, Finish, Ragdoll, Air, Tracks, Animation, Voice, HitRig, Tripped,
        Count
    }

    /// <summary>
    /// Ground is first, so a zero or default AirPhase reads as on the ground.
    /// </summary>
    private enum AirPhase { Ground, Rising, Falling, Landing }

}

/// <summary>
/// Plain-string section timers for the animal hot path, accumulated only when the game was
/// launched with <c>--perfanimal</c>. Free when off.
/// </summary>
internal static class LifeProfile
{
    /// <summary>Gate: set once at the profiling launch, never changed, so every section that
    /// begins in a frame ends in the same frame.</summary>
    public static readonly bool On = Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfanimal") >= 0;

    /// <summary>
    /// Keyed by section name with ordinal comparison. Values are raw Stopwatch ticks, turned into
    /// milliseconds only in Report.
    /// </summary>
    private static readonly Dictionary<string, long> Sums = new(StringComparer.Ordinal);
    /// <summary>
    /// Zero until the first Report, which only records the frame and prints nothing.
    /// </summary>
    private static ulong _fromFrame;

    /// <summary>
    /// When off, this returns 0 without reading the clock, and End ignores what it is given.
    /// </summary>
    public static long Begin() => On ? Stopwatch.GetTimestamp() : 0L;

    public static void End(string part, long started)
    {
        // When off, nothing is read or stored, so the 0 that Begin returned is never used.
        if (!On) return;
        long span = Stopwatch.GetTimestamp() - started;
        // A section's first sample starts its sum. Later samples, in the same or later frames, add
        // to it until Report clears them.
        Sums[part] = Sums.TryGetValue(part, out long sum) ? sum + span : span;
    }

    /// <summary>Prints each section's milliseconds per process frame since the last report.</summary>
    public static void Report()
    {
        ulong now = Engine.GetProcessFrames();
        // The first report after profiling begins has accumulated since Begin, not since a report,
        // and frame 0 has no delta behind it.
        if (_fromFrame == 0UL || now <= _fromFrame)
        {
            // This branch also runs when Report is called twice in one frame, which would
            // otherwise leave frames at zero for the division below.
            _fromFrame = now;
            // Time summed before this point has no known frame span, so it is dropped.
            Sums.Clear();
            return;
        }
        // A double, so the per-frame division below keeps its fraction.
        double frames = now - _fromFrame;
        _fromFrame = now;
        var parts = new List<string>();
        foreach ((string part, long sum) in Sums)
            parts.Add($"{part}={sum * 1000.0 / Stopwatch.Frequency / frames:F3}");
        GD.Print($"PERFLIFE ms/frame over {frames:F0} frames: {string.Join(" ", parts)}");
        // The sums are cleared and the frame mark has moved to now, so the next report covers only
        // frames after this one.
        Sums.Clear();
    }
}
