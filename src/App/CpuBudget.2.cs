using System;
using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// Caps on the worker threads the client uses, so the machine keeps room for itself: an IDE, a
/// browser, the OS compositor.
/// </summary>
public static class CpuBudget
{
    /// <summary>
    /// Cores this process counts on: the machine's processor count, unless overridden with
    /// <c>--cores=N</c>.
    /// </summary>
    public static int Cores { get; private set; } = Math.Max(1, System.Environment.ProcessorCount);

    public static bool Overridden { get; private set; }

    /// <summary>
    /// Read the command line. Godot splits its own flags off first, so everything after <c>--</c>
    /// arrives in GetCmdlineUserArgs, which is where <c>--cores=N</c> is looked for.
    /// </summary>
    public static void Configure()
    {
        foreach (var args in OS.GetCmdlineUserArgs())
        {
            if (!args.StartsWith("--cores=", StringComparison.Ordinal))
            {
                continue;
            }

            // Skips the eight characters of "--cores="; a non-number, zero or a negative value is
            // ignored, and with several flags the last valid one wins.
            if (int.TryParse(args[8..], out int cores) && cores > 0)
            {
                Cores = cores;
                Overridden = true;
            }
        }
    }

    /// <summary>
    /// Streaming workers: two fewer than <see cref="Cores" />, at least one.
    /// </summary>
    public static int Workers => Math.Max(1, Cores - 2);

    /// <summary>
    /// Half the streaming workers, at least one, for work done in the background.
    /// </summary>
    public static int BackgroundWorkers => Math.Max(1, Workers / 2);

    /// <summary>
    /// A one-line summary of the budget for the log.
    /// </summary>
    public static string Describe() =>
        $"{Cores} core(s){(Overridden ? $" (--cores; machine has {System.Environment.ProcessorCount})" : "")}: {Workers} streaming worker(s), {BackgroundWorkers} background";
}
