using System;
using System.Globalization;

namespace Zalteno.Core.Client;

/// <summary>
/// How a distance is written on maps, pings and menus: whole metres, then kilometres, then mil
/// (ten kilometres), with at most one decimal and never a trailing ".0". The unit is picked after
/// rounding, so 999.7 m reads "1 km", never "1000 m".
/// </summary>
public static class DistanceText
{
    /// <summary>The distance as text with its unit; a negative distance is written as its magnitude.</summary>
    public static string Format(double metres)
    {
        double m = Math.Abs(metres);
        double whole = Math.Round(m, MidpointRounding.AwayFromZero);
        if (whole < 1000d)
            return $"{whole.ToString("0", CultureInfo.InvariantCulture)} m";
        double km = Math.Round(m / 1000d, 1, MidpointRounding.AwayFromZero);
        if (km < 10d)
            return $"{km.ToString("0.#", CultureInfo.InvariantCulture)} km";
        double mil = Math.Round(m / 10000d, 1, MidpointRounding.AwayFromZero);
        return $"{mil.ToString("0.#", CultureInfo.InvariantCulture)} mil";
    }
}
