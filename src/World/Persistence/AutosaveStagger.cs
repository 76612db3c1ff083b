namespace Zalteno.Core.World.Persistence;

/// <summary>
/// Where the managers' autosave timers sit in the spacing.
///
/// Each manager's first autosave is its interval plus its slot times <see cref="Step"/>, so
/// the managers do not all fall due at the same moment. A fixed offset rather than a random
/// one, so it repeats exactly every time.
/// </summary>
public static class AutosaveStagger
{
    /// <summary>Wall-clock seconds between the slots.</summary>
    public const double Step = 3.75;

    /// <summary>
    /// Slots should stay distinct. For an interval of 60, Builds first saves at 63.75 and Fells at
    /// 60 + 6 × 3.75 = 82.5.
    /// </summary>
    public const int Builds = 1;
    public const int Drops = 2;
    public const int Animals = 3;
    public const int Pressure = 4;
    public const int Homecoming = 5;
    public const int Fells = 6;

    /// <summary>The full interval plus this slot times <see cref="Step"/>.</summary>
    public static double First(double interval, int slot) => interval + slot * Step;
}
