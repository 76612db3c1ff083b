namespace Zalteno.Core.World;

/// <summary>Seasons, in the order the year turns through them.</summary>
public enum Season
{
    /// <summary>
    /// Spring is 0 and Winter is 3. After Winter the year turns back to Spring.
    /// </summary>
    Spring,
    Summer,
    Autumn,
    Winter,
}

/// <summary>The day's arc; the order never changes.</summary>
public enum TimePhase
{
    /// <summary>
    /// Midnight is 0 and opens the arc, with Night last.
    /// </summary>
    Midnight,
    Dawn,
    Morning,
    Afternoon,
    Dusk,
    Night,
}
