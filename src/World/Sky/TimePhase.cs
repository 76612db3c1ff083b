namespace Zalteno.Core.World.Sky;

public enum TimePhase
{
    /// <summary>Night's depth; the sun is well below the horizon.</summary>
    Midnight,
    /// <summary>
    /// Phases run in order through one day from Midnight.
    /// </summary>
    Dawn,
    Morning,
    Afternoon,
    Dusk,
    Night
}
