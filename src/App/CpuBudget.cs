using System;
using Godot;

namespace Zalteno.Core.App;

/// How many CPU threads this client spends. Everything else that needs a
/// worker pool reads `Workers`; `Configure` runs once at start.
///
/// Two cores are reserved for the main thread and the render thread, so
/// background work cannot starve the frame.
///
/// Fixed at start, not recomputed per frame.
public static class CpuBudget
{
    public static bool Overridden { get; private set; }

    /// <summary>
    /// Example: 8 cores give 6 Workers and 3 BackgroundWorkers. With 1 or 2 cores, both are 1.
    /// </summary>
    public static int Cores { get; private set; } = Math.Max(1, System.Environment.ProcessorCount);

    /// Threads standing by for background jobs. Two are always left free
    /// above this, and always at least one.
    public static int Workers => Math.Max(1, Cores - 2);

    /// The share that runs with nothing more urgent running beside it.
    /// Half of `Workers`, and never less than one.
    public static int BackgroundWorkers => Math.Max(1, Workers / 2);

    public static void Configure()
    {
        // User arguments are passed after the `--` separator,
        // e.g. `--host=9999 --cores=8`.
        foreach (string argument in OS.GetCmdlineUserArgs())
        {
            // The "--cores=" prefix is 8 characters long, and the slice below skips it. When
            // several are given, the last valid one wins. Zero, negative or non-numeric values are
            // ignored.
            if (!argument.StartsWith("--cores=", StringComparison.Ordinal))
                continue;
            if (int.TryParse(argument[8..], out int value) && value > 0)
            {
                Cores = value;
                Overridden = true;
            }
        }
    }

    public static string Describe()
        => $"{Cores} core(s){(Overridden ? $" (--cores; machine has {System.Environment.ProcessorCount})" : "")}: " +
           $"{Workers} streaming worker(s), {BackgroundWorkers} background";
}
