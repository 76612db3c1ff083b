namespace Zalteno.Core.World.Roots;

public enum SurgeState
{
    /// <summary>
    /// Idle is 0, the state with no surge warned of.
    /// </summary>
    Idle,
    /// <summary>Warned of; the computer is counting</summary>
    Pending,
    /// <summary>Raining; the wall stands</summary>
    Active,
    /// <summary>The storm passed and the wall stood; a repair on offer</summary>
    Survived,
}
