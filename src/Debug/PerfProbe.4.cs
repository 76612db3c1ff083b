/*
 * Drives the game and collects timing data for a performance probe node. Static helpers hold
 * movement actions, apply graphics settings, replace screen-effect overrides and classify tree
 * materials and multimeshes. InsertMarkers threads Marker nodes through the scene tree so
 * per-segment sums can be labeled from _markerNames, while FrameStart stamps a shared static tick
 * at the head of each frame. Two runtime EventListeners run alongside: one builds a line per
 * garbage collection, the other totals sampled allocation bytes per type, and both hand results
 * over through concurrent collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.ScreenFx;
using Environment = System.Environment;
using Math = System.Math;

namespace Zalteno.Core.Debug;

/// The perf driver's measurement core.
public sealed partial class PerfProbe : Node
{
    private readonly List<(string Name, Action Arm, Action Disarm)> _phases = [];
    private int _phase = -1;
    private bool _baselineStep = true;

    /// <summary>
    /// Input.ActionPress keeps an action held until released, so each call with true needs a
    /// matching call with false.
    /// </summary>
    internal static void HoldTravelKeys(bool on)
    {
        foreach (var action in new[] { "move_forward", "sprint" })
        {
            if (on) Input.ActionPress(action);
            else Input.ActionRelease(action);
        }
    }

    internal static void ApplyPreset(string preset)
    {
        // The preset's values are stored under that preset name before GameSettings.Apply runs.
        GraphicsSettings.Store(preset, GraphicsSettings.PresetValues(preset));
        GameSettings.Apply();
    }

    internal static void ApplyGraphics(GraphicsSettings.Values v)
    {
        // The preset name comes from the values through PresetFor, so the stored name follows
        // whatever those values match.
        GraphicsSettings.Store(GraphicsSettings.PresetFor(v), v);
        GameSettings.Apply();
    }

    internal static void SetScreenOverrides(Dictionary<string, float> values)
    {
        // Clearing first stops keys absent from values from surviving an earlier call; an empty
        // dictionary leaves no overrides.
        ScreenEffects.Overrides.Clear();
        foreach (var (key, value) in values)
            ScreenEffects.Overrides[key] = value;
    }

    internal static bool AnyMaterial(ShaderMaterial m) => true;
    /// <summary>
    /// Bark and leaf tests read the same is_leaf parameter, so exactly one of them is true for any
    /// material.
    /// </summary>
    internal static bool IsBarkMaterial(ShaderMaterial m) => !m.GetShaderParameter("is_leaf").AsBool();
    internal static bool IsLeafMaterial(ShaderMaterial m) => m.GetShaderParameter("is_leaf").AsBool();
    /// <summary>
    /// Kind comes from the name prefix, so an instance named with neither prefix matches neither
    /// test.
    /// </summary>
    internal static bool IsLeafMesh(MultiMeshInstance3D m) => m.Name.ToString().StartsWith("Leaf");
    internal static bool IsBarkMesh(MultiMeshInstance3D m) => m.Name.ToString().StartsWith("Bark");
    internal static bool CastsShadow(MultiMeshInstance3D m) => m.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off;

    private readonly List<string> _report = [];
    private readonly Dictionary<string, List<double>> _savings = new();
    private double _warm = 1.5;

    // Per-segment frame sums. Segment 0 is the start of the frame, segment i is
    // before marker i.
    private readonly List<string> _markerNames = [];
    private readonly double[] _segSum = new double[513];
    private readonly List<Node> _suspects = [];
    private int _suspect = -2;
    private int _flip = -1;
    private int _censusGen0 = -1;
    private Dictionary<string, int> _censusBase = new();
    private Dictionary<string, int> _censusLatest = new();
    private Dictionary<string, int> _bisectFrom = new();
    private double _loadAfterRelease = -1;

    private void InsertMarkers(Node parent, int depth, ref xj a)
    {
        // Recursion stops past depth 6 and skips parents with more than 60 children, bounding how
        // many markers one call adds.
        if (depth > 6 || parent.GetChildCount() > 60) return;
        foreach (var c in parent.GetChildren())
        {
            // Existing markers are skipped so a repeat pass does not mark markers; once the slot
            // reaches 500, remaining children get no marker.
            if (c is Marker || a.slot >= 500) continue;
            var m = new Marker { Slot = a.slot, Name = $"PerfMarker{a.slot}", ProcessMode = ProcessModeEnum.Always };
            parent.AddChild(m);
            // AddChild appends at the end; moving the marker to the child's index puts it directly
            // before that child, so it processes just ahead of it.
            parent.MoveChild(m, c.GetIndex());
            // Names are appended in slot order, which SegmentLabel relies on when it reads entry i
            // - 1 for segment i.
            _markerNames.Add($"before {c.GetPath()}");
            a.slot = a.slot + 1;
            InsertMarkers(c, depth + 1, ref a);
        }
    }

    private double SegmentSum(int i) => _segSum[i];

    /// <summary>
    /// Segment 0 is labeled frame start; the sum is divided by 300, so a sum of 450 prints 1.50.
    /// </summary>
    private string SegmentLabel(int i) => $"{(i == 0 ? "frame start" : _markerNames[i - 1].Replace("before ", ""))}={_segSum[i] / 300:F2}";

    /// <summary>
    /// Frames is clamped to 1, so zero frames returns the sum unchanged; Average(50, 4) is 12.5.
    /// </summary>
    internal static double Average(double sum, int frames) => sum / Math.Max(1, frames);

    private struct Sample
    {
        public int Frames;
        public double FrameMs;
        public double WorstMs;
        public double GpuMs;
        public double CpuRenderMs;
        public double ProcessMs;
        public double PhysicsMs;
        public double DrawCalls;
        public double Primitives;
        public int Hitches;
        public double Bodies;
        public double Pairs;
        public double Islands;
        public double TickSpanMs;
        public int Ticks;

        /// <summary>
        /// Totals are divided by Frames except the tick span, averaged over Ticks clamped to 1;
        /// FrameMs 330 over 20 frames prints 16.50.
        /// </summary>
        public readonly string Format() => Frames == 0 ? "no frames"
            : $"frame {FrameMs / Frames,6:F2} ms (worst {WorstMs,6:F1}, >20ms x{Hitches}) gpu {GpuMs / Frames,6:F2} cpuRender {CpuRenderMs / Frames,5:F2} " +
              $"scripts {ProcessMs / Frames,5:F2} physics {PhysicsMs / Frames,5:F2} (tick {TickSpanMs / Math.Max(1, Ticks),5:F2} ms wall, bodies {Bodies / Frames,4:F0} pairs {Pairs / Frames,4:F0} islands {Islands / Frames,4:F0}) draws {DrawCalls / Frames,6:F0} prims {Primitives / Frames,9:F0}";
    }

    /// <summary>
    /// A line opens at GCSuspendEEBegin, each event appends its offset from that start and the gap
    /// since the previous event, and GCRestartEEEnd enqueues the line on Lines.
    /// </summary>
    private sealed class GcTimeline : EventListener
    {
        public readonly ConcurrentQueue<string> Lines = new();
        private readonly StringBuilder _line = new();
        private DateTime _from;
        private DateTime _last;

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "Microsoft-Windows-DotNETRuntime") // GC keyword only: the pause and what it promoted
                EnableEvents(source, EventLevel.Verbose, (EventKeywords)0x1);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            var name = e.EventName ?? "";
            // Allocation, sampled and unnamed events are dropped so lines hold only collection
            // events.
            if (name.StartsWith("GCAllocationTick") || name.StartsWith("GCSampled") || name.Length == 0) return;
            // Events may arrive on runtime threads, so the builder and timestamps change under one
            // lock.
            lock (_line)
            {
                if (name.StartsWith("GCSuspendEEBegin")) { _line.Clear(); _from = _last = e.TimeStamp; }
                var ms = (e.TimeStamp - _from).TotalMilliseconds;
                var since = (e.TimeStamp - _last).TotalMilliseconds;
                _last = e.TimeStamp;
                var fields = "";
                if (e.PayloadNames is { } names && e.Payload is not null)
                    for (var i = 0; i < names.Count && i < e.Payload.Count; i++)
                        if (names[i] is "Type" or "Promoted" or "Reason" or "Depth" or "Count" or "GenerationSize0"
                            or "FinalizationPromotedCount" or "FinalizationPromotedSize" or "PinnedObjectCount" or "GCHandleCount" or "SinkBlockCount")
                            fields += $" {names[i]}={e.Payload[i]}";
                // Invariant culture keeps a dot as decimal separator whatever the system locale.
                _line.Append(string.Create(CultureInfo.InvariantCulture, $" | {ms:F2} (+{since:F2}) {name}{fields}"));
                if (name.StartsWith("GCRestartEEEnd")) { Lines.Enqueue(_line.ToString()); _line.Clear(); }
            }
        }
    }

    // Allocated bytes per type, from the runtime's sampled allocation ticks
    // (one event per ~100 KB allocated).
    private sealed class AllocTally : EventListener
    {
        public readonly ConcurrentDictionary<string, long> Bytes = new();

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "Microsoft-Windows-DotNETRuntime")
                EnableEvents(source, EventLevel.Verbose, (EventKeywords)0x1);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if ((e.EventName?.StartsWith("GCAllocationTick") != true) || e.PayloadNames is not { } names || e.Payload is not { } pl) return;
            var ti = names.IndexOf("TypeName");
            if (ti < 0) return;
            var ai = names.IndexOf("AllocationAmount64");
            // The event's 64-bit amount is used when present; otherwise each event credits a flat
            // 100,000 bytes.
            var b = ai >= 0 ? Convert.ToInt64(pl[ai]) : 100_000L;
            Bytes.AddOrUpdate(pl[ti]?.ToString() ?? "?", b, (_, cur) => cur + b);
        }

        public void Print(double seconds)
        {
            // Rates are KB per second of the given duration, e.g. 2,048,000 bytes over 2 s prints
            // 1000; only the 40 largest types are listed.
            var total = Bytes.Values.Sum();
            GD.Print(string.Create(CultureInfo.InvariantCulture, $"PERFALLOC total {total / 1024.0 / seconds:F0} KB/s over {seconds:F1} s"));
            foreach (var (name, b) in Bytes.OrderByDescending(kv => kv.Value).Take(40))
                GD.Print(string.Create(CultureInfo.InvariantCulture, $"PERFALLOC {b / 1024.0 / seconds,8:F1} KB/s  {name}"));
        }
    }

    private sealed partial class FrameStart : Node
    {
        public static ulong Tick;

        /// <summary>
        /// The lowest priority makes this _Process run before other nodes' processing each frame,
        /// so Tick marks the frame's start.
        /// </summary>
        public override void _Ready() => ProcessPriority = int.MinValue;

        public override void _Process(double delta) => Tick = Time.GetTicksUsec();
    }
}
