using System;
using System.Threading;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// When wild ground berries are there to be picked. This is measured by position in the year rather than by a clock in days, so the season scales with the
/// world's year length. A bush's window can be shifted by a lag taken from the temperature, so bushes next to each other do not all ripen on the same day.
/// Where there is no year position, every bush bears.
/// </summary>
public static class BerrySeason
{
    // Edges in seasons from the vernal equinox; a year runs from 0 to 4.
    public const float BilberryRipens = 1.38f;
    public const float BilberryLasts = 0.55f;
    public const float LingonberryRipens = 1.9f;
    public const float LingonberryLasts = 0.8f;
    public const float Spread = 0.2f;

    /// <summary>
    /// A bush's roll picks one of <see cref="Steps"/> levels. Each level moves its window by <see cref="Step"/> of a season, and the temperature lag adds
    /// between <see cref="EarliestLag"/> and <see cref="LatestLag"/> levels to that.
    /// </summary>
    public const int Steps = 8;
    public const float Step = 0.025f;
    public const int EarliestLag = -4;
    public const int LatestLag = 10;

    /// <summary>
    /// Colder means a positive lag and a later window, warmer an earlier one. A temperature of -0.1
    /// gives round(0.05 / 0.025) = 2 levels late, and anything from 0.2 up is held at -4.
    /// </summary>
    public static int LagOf(float temperature)
        => Math.Clamp((int)MathF.Round(-temperature * 0.5f / Step), EarliestLag, LatestLag);

    private static float _position = float.NaN;

    // The current year position, shared between threads; NaN while there is none.
    public static float Position
    {
        // Volatile, so a value set on one thread is seen by readers on other threads.
        get => Volatile.Read(in _position);
        set => Volatile.Write(ref _position, value);
    }

    /// <summary>
    /// Packs the stages at the start and end of each berry's window, at a year position, into one key. The key changes whenever any bush could change
    /// whether it bears. Returns -1 where there is no position.
    /// </summary>
    public static int Key(float position)
        => float.IsNaN(position) ? -1
            : Stage(position, BilberryRipens) - EarliestLag
                | (Stage(position, BilberryRipens + BilberryLasts) - EarliestLag) << 5
                | (Stage(position, LingonberryRipens) - EarliestLag) << 10
                | (Stage(position, LingonberryRipens + LingonberryLasts) - EarliestLag) << 15;

    /// <summary>
    /// The year position at this moment, or NaN where there is no time manager. A locked season holds the middle of that season. Otherwise the position is
    /// measured from the vernal equinox, with the year divided into four seasons.
    /// </summary>
    public static float PositionOf(TimeManager time)
        => time != null
            ? time.LockedSeason is { } season ? TimeManager.MidSeasonPosition(season) : PositionOf(time.TotalInGameSeconds, time.DaysPerYear)
            : float.NaN;

    public static float PositionOf(double totalSeconds, int daysPerYear)
    {
        // A zero or negative year length gives NaN, which Bears treats as every bush bearing.
        if (daysPerYear <= 0) return float.NaN;
        var day = PosMod(totalSeconds / 86400.0, daysPerYear);
        // For a 365-day year the equinox falls on day 59 and a season is 91.25 days, so day 150
        // sits at (150 - 59) / 91.25 ≈ 1.0.
        var vernal = daysPerYear * 0.16164383561643836;
        return (float)PosMod((day - vernal) / (daysPerYear / 4.0), 4.0);
    }

    public static bool Bears(GroundCover.Kind kind, float roll)
        => Bears(kind, roll, Position, 0);

    public static bool Bears(GroundCover.Kind kind, float roll, int lag)
        => Bears(kind, roll, Position, lag);

    /// <summary>
    /// Whether a bush of the given kind bears berries for its roll at a year position. The roll and lag set the bush's level. The bush bears once the start of
    /// the window has passed that level and until the end of the window reaches it. With no position, every bush bears.
    /// </summary>
    public static bool Bears(GroundCover.Kind kind, float roll, float position, int lag = 0)
    {
        if (float.IsNaN(position)) return true;
        var (ripens, lasts) = WindowOf(kind);
        // A roll from 0 to 1 maps to levels 0 to 7, and a roll of exactly 1 would give 8, so it is
        // held at 7. With the lag added, the level runs from -4 to 17.
        var level = Math.Clamp((int)(roll * Steps), 0, Steps - 1) + Math.Clamp(lag, EarliestLag, LatestLag);
        // A higher level needs the position further past each edge. Level 0 bears from the
        // ripening edge itself, and level 7 from 0.175 of a season after it. Every level keeps the
        // same length of window, only shifted.
        return Stage(position, ripens) > level && Stage(position, ripens + lasts) <= level;
    }

    /// <summary>
    /// The fallback puts the start and end edges four seasons apart, which is the same point in the
    /// year. Both stages are then equal, so the test in Bears can never pass.
    /// </summary>
    private static (float Ripens, float Lasts) WindowOf(GroundCover.Kind kind) => kind switch
    {
        GroundCover.Kind.Bilberry => (BilberryRipens, BilberryLasts),
        GroundCover.Kind.Lingonberry => (LingonberryRipens, LingonberryLasts),
        _ => (0f, 4f) // No window at all, rather than a wrong one.
    };

    /// <summary>
    /// This is the signed distance past the edge, wrapped into -2 to 2 seasons and counted in steps
    /// of 0.025, with 1 at the edge itself. A point up to half a year before the edge counts as
    /// before it. The clamp keeps the highest and lowest levels reachable.
    /// </summary>
    private static int Stage(float position, float edge)
        => Math.Clamp((int)MathF.Floor(((float)PosMod(position - edge + 2.0, 4.0) - 2f) / Step) + 1,
            EarliestLag, Steps + LatestLag);

    /// <summary>
    /// Unlike %, the result stays in [0, modulus) for negative values too: PosMod(-0.5, 4) is 3.5.
    /// </summary>
    private static double PosMod(double value, double modulus) => value - modulus * Math.Floor(value / modulus);
}
