using System;
using System.Diagnostics;
using Godot;

namespace Zalteno.Core.Debug;

/// <summary>
/// Instrumentación de arranque. Pon "--menutrace" en Ajustes > Arranque > Argumentos.
/// Imprime a la consola del editor cada paso relevante del inicio con su marca de tiempo
/// y, lo más útil para atrapar el tirón a tope de barra, detecta cuadros largos.
/// </summary>
public static partial class MenuTrace
{
    /// <summary>
    /// Read once, when the class first initializes.
    /// </summary>
    public static readonly bool Enabled = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--menutrace") >= 0;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static string _lastStep = "start";

    public static void Mark(string step)
    {
        if (!Enabled) return;
        // Long-frame reports quote this step to show what ran before a stall.
        _lastStep = step;
        GD.Print($"[menutrace] {Clock.Elapsed.TotalMilliseconds,8:0} ms  {step}");
    }

    public static void Time(string step, Action action)
    {
        // With tracing off the action still runs, untimed, so callers can wrap real work
        // unconditionally.
        if (!Enabled) { action(); return; }
        _lastStep = step;
        long start = Stopwatch.GetTimestamp();
        action();
        double ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        GD.Print($"[menutrace] {Clock.Elapsed.TotalMilliseconds,8:0} ms  {step}: {ms:0.0} ms");
    }

    public static Node CreateWatcher()
    {
        return new FrameWatcher { Name = "MenuTraceWatcher" };
    }

    private const double LongFrameMs = 40.0;
    private const double WatchSeconds = 20.0;

    private sealed partial class FrameWatcher : Node
    {
        private double _watched;
        private int _frame;

        public override void _Ready()
        {
            // Always keeps this node processing and reporting while the tree is paused.
            ProcessMode = ProcessModeEnum.Always;
        }

        public override void _Process(double delta)
        {
            _frame++;
            _watched += delta;
            double ms = delta * 1000.0;
            // Example: a delta of 0.05 s is 50 ms, over the 40 ms limit, so it is printed.
            if (ms > LongFrameMs)
                GD.Print($"[menutrace] {Clock.Elapsed.TotalMilliseconds,8:0} ms  LONG FRAME #{_frame}: {ms:0} ms (after '{_lastStep}')");
            if (_watched > WatchSeconds)
            {
                GD.Print("[menutrace] watch over");
                QueueFree();
            }
        }
    }
}
