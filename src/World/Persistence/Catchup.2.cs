using System;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// Something that happened in the world while the player was away.
/// </summary>
public readonly record struct AwayEvent(double At, Godot.Vector3 Position, string What,
    int Count = 1, string Subject = null);

/// <summary>
/// How far a save's frozen clock catches up when it is loaded, and the
/// steady rolls used while it does.
/// </summary>
public static class Catchup
{
    /// <summary>A day in in-game seconds.</summary>
    public const double Day = 24d * 60d * 60d;

    /// <summary>The most a catch-up advances: thirty days.</summary>
    public const double MaxSeconds = 30d * Day;

    /// <summary>The world's clock: the in-game clock once the time
    /// manager runs, zero before it.</summary>
    public static double Now => TimeManager.Instance?.TotalInGameSeconds ?? 0;

    /// <summary>How much to advance for a save whose frozen time is
    /// <paramref name="since"/> at in-game second <paramref name="now"/>:
    /// the non-negative gap, clamped to <see cref="MaxSeconds"/>.</summary>
    public static double Elapsed(double since, double now) =>
        Math.Clamp(now - since, 0d, MaxSeconds);

    /// <summary>The instant the advanced world catches up with: the
    /// second it was frozen at, or where the clock already is when
    /// that is later.</summary>
    public static double Advance(double since, double now) => Math.Max(since, now);

    /// <summary>The world advance earned by real time spent away: real
    /// seconds times in-game seconds per real second times
    /// <paramref name="scale"/>, capped at <paramref name="capDays"/>
    /// days — zero when the scale is off or no time passed.</summary>
    public static double OfflineAdvance(double realSecondsDown, float scale,
        float capDays, double inGamePerReal)
    {
        // A non-positive scale switches offline advance off; zero or negative downtime earns
        // nothing.
        if (scale <= 0f || realSecondsDown <= 0d)
        {
            return 0d;
        }

        // E.g. 3600 real seconds at 30 in-game seconds per real second and scale 0.5 gives 54000
        // seconds, unless capDays is below 0.625 days.
        return Math.Min(realSecondsDown * inGamePerReal * scale, (double)capDays * Day);
    }

    /// <summary>FNV-1a over the UTF-16 units of a string: a string hash
    /// that does not vary from run to run or runtime to runtime.</summary>
    public static uint Key(string text)
    {
        // FNV-1a 32-bit offset basis; 16777619 below is its prime. Each UTF-16 unit is folded in
        // whole, so characters outside the basic plane hash as their two surrogates.
        uint hash = 2166136261u;
        foreach (char unit in text)
        {
            // Multiplication wraps modulo 2^32 in the default unchecked context, as FNV expects.
            hash = (hash ^ unit) * 16777619u;
        }

        return hash;
    }

    /// <summary>One roll for a thing of <paramref name="a"/> and
    /// <paramref name="b"/> (a cell, a tile) at <paramref name="salt"/>:
    /// uniform in [0, 1), the same every time for the same world seed.</summary>
    public static float Unit(int seed, uint a, uint b, uint salt) =>
        WorldSeed.ToUnit(WorldSeed.Mix(WorldSeed.Mix((uint)seed, a), WorldSeed.Mix(b, salt)));
}
