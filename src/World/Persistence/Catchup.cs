using System;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// What the weather was like while the player was away: hours of rain
/// and snow, and the coldest and warmest temperature.
/// </summary>
public readonly record struct WeatherRecap(int RainHours, int SnowHours,
    float ColdestC, float WarmestC);

/// <summary>
/// The arithmetic the catch-ups run on, kept out of the nodes so it can be
/// tested without a scene.
///
/// A world clock that has moved backwards counts as no time elapsed.
/// </summary>
public static class Catchup
{
    /// <summary>One in-game day.</summary>
    public const double Day = 86400.0;

    /// <summary>
    /// The most that any of this will count: thirty in-game days.
    /// </summary>
    public const double MaxSeconds = 2_592_000.0;

    /// <summary>
    /// The current in-game time in seconds, or 0 when there is no clock.
    /// </summary>
    public static double Now => TimeManager.Instance?.TotalInGameSeconds ?? 0;

    /// <summary>How far <paramref name="since"/> is behind <paramref name="now"/>. Zero, never negative, and at most <see cref="MaxSeconds"/>.</summary>
    public static double Elapsed(double since, double now) => Math.Clamp(now - since, 0, MaxSeconds);

    /// <summary>
    /// What a stock must never move back below: the later of the two times.
    /// </summary>
    public static double Advance(double since, double now) => Math.Max(since, now);

    /// <summary>
    /// In-game seconds a save that was down for <paramref name="realSecondsDown"/> wall-clock
    /// seconds is owed on the next run, at <paramref name="scale"/>, capped at
    /// <paramref name="capDays"/> and at the <paramref name="inGamePerReal"/> the clock moves by.
    ///
    /// Zero at a scale of zero or less, or when no time was down.
    /// </summary>
    public static double OfflineAdvance(double realSecondsDown, float scale, float capDays, double inGamePerReal)
    {
        // A zero or negative scale, or no downtime, owes nothing. A clock that reads behind the
        // save gives no negative advance.
        if (scale <= 0 || realSecondsDown <= 0) return 0;
        // For example, 3600 real seconds × 72 × 1.0 = 259200, three in-game days. With capDays 2,
        // that is capped to 172800.
        return Math.Min(realSecondsDown * inGamePerReal * scale, capDays * Day);
    }

    /// <summary>
    /// FNV-1a over the characters of a string, for the few places a key is a string rather than ints.
    /// Stable across runs and processes, unlike String.GetHashCode.
    /// </summary>
    public static uint Key(string text)
    {
        // FNV-1a 32-bit offset basis and prime. The multiply relies on unchecked wraparound. It
        // runs over UTF-16 chars rather than bytes, so non-ASCII text hashes differently from
        // byte-wise FNV-1a.
        uint hash = 2166136261u;
        foreach (char ch in text) hash = (hash ^ ch) * 16777619u;
        return hash;
    }

    /// <summary>
    /// A draw in [0,1) from a fixed point of the world, so the same inputs give the same
    /// draw on any run of the same seed.
    /// </summary>
    public static float Unit(int seed, uint a, uint b, uint salt) =>
        WorldSeed.ToUnit(WorldSeed.Mix(WorldSeed.Mix((uint)seed, a), WorldSeed.Mix(b, salt)));
}
